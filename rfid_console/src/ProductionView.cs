namespace rfid_console
{
    /// <summary>
    /// Adds production, temperature, PoE and commissioning pages on top of the certification view.
    /// Opening with activate false leaves the menu item unchecked and the temperature controls
    /// hidden.
    /// </summary>
    public class ProductionView : CertificationView
    {
        public ProductionView(SensArray theForm) : base(theForm) { }

        public override void Open(bool activate = true)
        {
            // Passing false adds the Certification tab without selecting it or checking its menu
            // item.
            base.Open(false);

            //Add Product features
            sensArrayForm.tabctlTopLevel.TabPages.Add(sensArrayForm.tpgProduction);

            //Temperature Report
            sensArrayForm.tabctlRfidSetup.TabPages.Add(sensArrayForm.tpgTempNotification);

            //Add Lan Port / PoE Tab
            sensArrayForm.tabctlConfigurationPages.TabPages.Add(sensArrayForm.tpgPoE);

            //Add FEC to the Commissioning tab
            sensArrayForm.tabctlCommissioning.TabPages.Add(sensArrayForm.tpgFEC);

            //Add Data banks to the Commissioning tab
            sensArrayForm.tabctlCommissioning.TabPages.Add(sensArrayForm.tpgLockDataBanks);

            //Add Kill Tag to Commissioning Tab
            sensArrayForm.tabctlCommissioning.TabPages.Add(sensArrayForm.tpgKillTag);

            //Allow "Program Custom Region" feature in the production view. 
            sensArrayForm.btnProgramCustomRegion.Visible = true;

            if (!sensArrayForm.tabUpdateOptions.TabPages.Contains(sensArrayForm.tabUpdateApplication))
            {
                sensArrayForm.tabUpdateOptions.TabPages.Add(sensArrayForm.tabUpdateApplication);
            }

            sensArrayForm.developerView = true;

            if (!sensArrayForm.tabctlConfigurationPages.TabPages.Contains(sensArrayForm.tpgUpdates))
            {
                // Updates goes right after Updates New; if that page is absent, IndexOf gives -1
                // and Updates goes first.
                int index = sensArrayForm.tabctlConfigurationPages.TabPages.IndexOf(sensArrayForm.tpgUpdatesNew) + 1;
                sensArrayForm.tabctlConfigurationPages.TabPages.Insert(index, sensArrayForm.tpgUpdates);
            }

            if (activate)
            {
                sensArrayForm.mniProductionView.Checked = true;

                //Enable buttons for temperature readings
                sensArrayForm.btnCheckTemperature.Visible = true;
                sensArrayForm.lblReadTagTemp.Visible = true;
                sensArrayForm.lblModTempReadPage.Visible = true;
                sensArrayForm.lblTempProtect.Visible = true;
                sensArrayForm.txtTempProtect.Visible = true;
                sensArrayForm.lblLblModuleTemp.Visible = true;
                sensArrayForm.lblModuleTemp.Visible = true;
                sensArrayForm.lblEnvRSSI.Visible = true;
                sensArrayForm.txtEnvRSSI.Visible = true;
            }
        }

        public override void Close()
        {
            // The temperature controls are hidden here whether or not Open showed them.
            sensArrayForm.mniProductionView.Checked = false;
            //Remove product features
            sensArrayForm.tabctlTopLevel.TabPages.Remove(sensArrayForm.tpgProduction);

            sensArrayForm.tabctlConfigurationPages.TabPages.Remove(sensArrayForm.tpgUpdates);

            //Hide temperature report
            sensArrayForm.tabctlRfidSetup.TabPages.Remove(sensArrayForm.tpgTempNotification);

            //Remove PoE Tab
            sensArrayForm.tabctlConfigurationPages.TabPages.Remove(sensArrayForm.tpgPoE);

            //Remove FEC from the Commissioning tab
            sensArrayForm.tabctlCommissioning.TabPages.Remove(sensArrayForm.tpgFEC);

            //Remove Lock Data Banks from the Commissioning tab
            sensArrayForm.tabctlCommissioning.TabPages.Remove(sensArrayForm.tpgLockDataBanks);

            //Remove Kill Tag from Commissioning tab
            sensArrayForm.tabctlCommissioning.TabPages.Remove(sensArrayForm.tpgKillTag);

            //Disallow "Program Custom Region" feature when the production view is toggled to off.
            sensArrayForm.btnProgramCustomRegion.Visible = false;

            //Disable buttons for getting module temperature
            sensArrayForm.btnCheckTemperature.Visible = false;
            sensArrayForm.lblReadTagTemp.Visible = false;
            sensArrayForm.lblModTempReadPage.Visible = false;
            sensArrayForm.lblTempProtect.Visible = false;
            sensArrayForm.txtTempProtect.Visible = false;
            sensArrayForm.lblLblModuleTemp.Visible = false;
            sensArrayForm.lblModuleTemp.Visible = false;
            sensArrayForm.lblEnvRSSI.Visible = false;
            sensArrayForm.txtEnvRSSI.Visible = false;

            // Called last; it unchecks certification and removes its tab, so closing production
            // also drops the Certification tab.
            base.Close();
        }
    }
}
