namespace rfid_console
{
    /// <summary>
    /// Base view level: removes certification, production and the extra commissioning, PoE,
    /// temperature and update pages from the form.
    /// </summary>
    public class StandardView : View
    {
        public StandardView(SensArray theForm) : base(theForm) { }

        public override void Open(bool activate = true)
        {
            // Derived views pass false to skip these removals and only sync the select mode
            // controls. Removing a page that is not present does nothing, so these calls need no
            // Contains check.
            if (activate)
            {
                //Reconfigure the tab navigator
                if (sensArrayForm.tabConsoleSetup.TabPages.Contains(sensArrayForm.tbpSaveToDb))
                {
                    sensArrayForm.tabConsoleSetup.TabPages.Remove(sensArrayForm.tbpSaveToDb);
                }

                if (sensArrayForm.tabConsoleSetup.TabPages.Contains(sensArrayForm.tbpEPIC))
                {
                    sensArrayForm.tabConsoleSetup.TabPages.Remove(sensArrayForm.tbpEPIC);
                }

                sensArrayForm.developerView = true;


                //Remove certification features
                sensArrayForm.tabctlTopLevel.TabPages.Remove(sensArrayForm.tpgCertification);

                //Remove product features
                sensArrayForm.tabctlTopLevel.TabPages.Remove(sensArrayForm.tpgProduction);

                //Temp Report
                sensArrayForm.tabctlRfidSetup.TabPages.Remove(sensArrayForm.tpgTempNotification);

                //Remove PoE Tab
                sensArrayForm.tabctlConfigurationPages.TabPages.Remove(sensArrayForm.tpgPoE);

                //Remove FEC from the Commissioning tab
                sensArrayForm.tabctlCommissioning.TabPages.Remove(sensArrayForm.tpgFEC);

                //Remove Lock Data Banks from the Commissioning tab
                sensArrayForm.tabctlCommissioning.TabPages.Remove(sensArrayForm.tpgLockDataBanks);

                //Remove Kill Tag from Commissioning tab
                sensArrayForm.tabctlCommissioning.TabPages.Remove(sensArrayForm.tpgKillTag);

                sensArrayForm.mniStandardView.Checked = true;

                //Remove Updates from the common tab group.
                sensArrayForm.tabctlConfigurationPages.TabPages.Remove(sensArrayForm.tpgUpdates);
            }

            //Set the ExtraSelect Mode Visibility
            SetExtraSelectModeVisibility();
        }

        public override void Close()
        {
            sensArrayForm.mniStandardView.Checked = false;
        }
    }
}
