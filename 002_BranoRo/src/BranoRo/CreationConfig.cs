using System;
using System.Linq;

using Microsoft.Win32;    // Registry
using System.Windows.Forms;

namespace BranoRo
{
    // Gets all the general configuration that we need for
    // loading each element.
    class CreationConfig
    {
        // internal name for keys in registry
	    public string    sKeyName;    
        public string    sSubKey;

        // get these from registry
	    public string    sFamilyFolderPath;

        public bool bConnectElts;
        public bool bStrictConn;
        public bool bImportSprinkSymbols;
        public bool bSuppressErrors;

        // force updating of fittings
        public bool bImportPipes;

        // Import flex pipes.
        public bool bImportFlex;

        // Allow canceling the import progress form.
        public bool bCancelled;

        public CreationConfig()
        {
	        // key names in the registry for the stored family folder
	        sKeyName    = "FamilyFolder";
            // The version year is part of the subkey, so each year's settings are read from a
            // separate registry branch.
            sSubKey = ("SOFTWARE\\M.E.P.CAD, Inc.\\MEPToRevit\\" + GetVersionYear() );

            // Root folder where M.E.P.CAD families are loaded (*.rfa files).
            sFamilyFolderPath = ReadRegistryValue(sKeyName, sSubKey);

            // Note we no longer allow changing location of famil files and
            // no dialog for that option.
            if (sFamilyFolderPath == null)
            {
                String sAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // With GetVersionYear returning "2015", this gives
                // <CommonApplicationData>\M.E.P.CAD, Inc\MEPToRevit\Families\2015.
                sFamilyFolderPath = sAppDataFolder + "\\M.E.P.CAD, Inc\\MEPToRevit\\Families\\" + GetVersionYear();
            }


	        // set default graphics options for connected elements.
	        bConnectElts = true;
            bStrictConn = true;

	        // set default graphics options for new elements
	        bImportSprinkSymbols     = true;
	        bSuppressErrors         = true;

	        // options for the importing
	        bImportPipes            = true;
            bImportFlex             = true;            

	        // by default it can't be cancelled.
	        bCancelled              = false;
        }

        public string GetVersionYear()
        {
            // Hard-coded; both the registry subkey and the fallback family folder follow this
            // value.
            return "2015";
        }


        /// <summary>
        /// Returns null when the key is missing, when the value is missing, or after showing the
        /// error for any failure such as a non-string value failing the cast.
        /// </summary>
        public string ReadRegistryValue(string KeyName, string subKey)
        {
            // Look up the last family root directory.

            // Opens the registry key.
            RegistryKey appRoot = Registry.CurrentUser.OpenSubKey(subKey);
            if (appRoot == null)
            {
                return null;
            }

            try
            {
                // Values are stored uppercase in this key, so we'll look it up as that.
                return (string)appRoot.GetValue(KeyName.ToUpper());
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return null;
            }
            finally
            {
                // Runs on every path once the key was opened, including the early return from the
                // catch.
                appRoot.Close();
            }
        }
    }
}
