/*
 * Layers the certification tab page onto the standard view and takes it off on close. Open calls
 * the base with activate false, so StandardView skips its tab cleanup and only refreshes the
 * post-select controls.
 */
namespace rfid_console
{
    public class CertificationView : StandardView
    {
        public CertificationView(SensArray theForm) : base(theForm) { }

        public override void Open(bool activate = true)
        {
            base.Open(false);

            //Add certification features
            if (sensArrayForm.tabctlTopLevel.TabPages.Count > 5)
            {
                sensArrayForm.tabctlTopLevel.TabPages.Insert(5, sensArrayForm.tpgCertification);
            }
            else
            {
                sensArrayForm.tabctlTopLevel.TabPages.Add(sensArrayForm.tpgCertification);
            }

            if (activate)
            {
                sensArrayForm.mniCertificationView.Checked = true;
                sensArrayForm.tabctlTopLevel.SelectedTab = sensArrayForm.tpgCertification;
            }
        }

        public override void Close()
        {
            sensArrayForm.mniCertificationView.Checked = false;
            sensArrayForm.tabctlTopLevel.TabPages.Remove(sensArrayForm.tpgCertification);
        }
    }
}
