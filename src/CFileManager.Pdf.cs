using System.Collections.Generic;
using System.Data;
using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms;

namespace Wrench_FileManager
{
    public partial class CFileManager
    {
        #region PDF form fields

        /// <summary>
        /// Reads the form fields of a PDF into a table of FIELD_NAME and VALUE, one row per field
        /// that holds data (a check box gives "True" or "False"). A PDF without a form gives an
        /// empty table; a file that cannot be read throws to the caller.
        /// </summary>
        private DataTable GetFieldsFromPDF(string sSourcePath)
        {
            DataTable oDtFields = new DataTable("PDF_FIELDS");
            oDtFields.Columns.Add("FIELD_NAME", typeof(string));
            oDtFields.Columns.Add("VALUE", typeof(string));

            using (PdfDocument oDoc = PdfDocument.Open(sSourcePath))
            {
                AcroForm oForm;
                if (oDoc.TryGetForm(out oForm))
                {
                    foreach (var oField in oForm.GetFields())
                    {
                        KeyValuePair<string, string> oPair = oField.GetFieldValue();
                        oDtFields.Rows.Add(oPair.Key ?? string.Empty, oPair.Value ?? string.Empty);
                    }
                }
            }
            return oDtFields;
        }

        #endregion
    }
}
