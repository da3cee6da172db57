/*
 * Holds one contractor's company, address, contact and web details as plain strings and copies
 * them onto a title block family instance's text parameters. The values are fixed at construction.
 * SetContractorInfo then writes them by parameter name, skipping any name the instance does not
 * have.
 */
using System;
using Autodesk.Revit.DB;

namespace BranoRo
{
    // class to read the contractorinfo table from m.e.p.cad database and use to update the title block project
    // info parameters.
    class ContractorInfo
    {
        /// <summary>
        /// The URL is exposed only through this getter; SetContractorInfo never writes it to a
        /// parameter.
        /// </summary>
        public string sUrl
        {
            get { return m_sUrl; }
        }



        /// <summary>
        /// These empty-string defaults are always overwritten by the constructor, so passing a null
        /// argument leaves that field null.
        /// </summary>
        string m_sCompanyName = "";
        string m_sAddress1 = "";
        string m_sAddress2 = "";
        string m_sAddress3 = "";
        string m_sContractorName = "";
        string m_sTitle = "";
        string m_sPhone = "";
        /// <summary>
        /// The extension has no parameter of its own; it only ever appears appended to the phone
        /// value.
        /// </summary>
        string m_sExtension = "";
        string m_sFAX = "";
        string m_sEmail = "";
        string m_sUrl = "";

        public ContractorInfo( String sCompanyName, String sAddress1, String sAddress2, String sAddress3,
                                String sContractorName, String sTitle, String sPhone, String sExtension,
                                String sFAX, String sEmail, String sUrl)
        {
	        m_sCompanyName    = sCompanyName;
	        m_sAddress1       = sAddress1;
	        m_sAddress2       = sAddress2;
	        m_sAddress3       = sAddress3;
	        m_sContractorName = sContractorName;
	        m_sTitle          = sTitle;
	        m_sPhone          = sPhone;
	        m_sExtension      = sExtension;
	        m_sFAX            = sFAX;
	        m_sEmail          = sEmail;
	        m_sUrl            = sUrl;
        }

        // Update the familly instance (Title Block) with contract information.
        public void SetContractorInfo(ref FamilyInstance fmInst)
        {
            // LookupParameter matches by parameter name, so each string here must match a name
            // defined in the title block family; a name the family lacks yields null and that
            // value is skipped below.
            Parameter pCompany = fmInst.LookupParameter("Contractor Company");
            Parameter pAddress1 = fmInst.LookupParameter("Address 1");
            Parameter pAddress2 = fmInst.LookupParameter("Address 2");
            Parameter pAddress3 = fmInst.LookupParameter("Address 3");
            Parameter pContName = fmInst.LookupParameter("Contractor Name");
            Parameter pTitle    = fmInst.LookupParameter("Title");
            Parameter pPhone    = fmInst.LookupParameter("Phone");
            Parameter pFax      = fmInst.LookupParameter("FAX");
            Parameter pEmail    = fmInst.LookupParameter("Email");

            // note, these only exist in the 2014 and later families loaded.
            if (pCompany  != null) pCompany.Set(m_sCompanyName);
            if (pAddress1 != null) pAddress1.Set(m_sAddress1);
            if (pAddress2 != null) pAddress2.Set(m_sAddress2);
            if (pAddress3 != null) pAddress3.Set(m_sAddress3);
            if (pContName != null) pContName.Set(m_sContractorName);
            // Joins phone and extension: phone "555-0100" with extension "12" gives "555-0100
            // x12", while an empty or null extension leaves the phone alone.
            if (pPhone    != null) pPhone.Set( m_sPhone + (String.IsNullOrEmpty(m_sExtension) ? "" : " x" + m_sExtension) );
            if (pFax      != null) pFax.Set(m_sFAX);
            if (pEmail    != null) pEmail.Set(m_sEmail);
            if (pTitle    != null) pTitle.Set(m_sTitle);
        }
    }
}
