using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Collections;
using Excel = Microsoft.Office.Interop.Excel;

namespace Mediatheque.Tools
{
    /// <summary>
    /// Exports the rows of a list window to a spreadsheet through Excel, then opens it.
    /// </summary>
    static class PdfGenerator
    {
        /// <summary>
        /// The property paths written for each row, in the order of the list's columns, by the
        /// row's type name followed by the mode where one type fills several lists.
        /// </summary>
        private static readonly Dictionary<string, string[]> columns = new Dictionary<string, string[]>
        {
            { "Statistic", new[] { "ReferenceNameView", "CopyBarCodeView", "CategoryNameView", "BeneficiairyNameView" } },
            { "Statisticmost", new[] { "ReferenceNameView", "CopyBarCodeView", "LoaningsNumberView" } },
            { "Statisticless", new[] { "ReferenceNameView", "CopyBarCodeView", "LoaningsNumberView" } },
            { "Statisticloanings", new[] { "CopyBarCodeView", "ReferenceNameView", "MediumNameView", "LoaningStartDateView", "StatusView" } },
            { "Loaning", new[] { "ReferenceCopy", "copy.bareCode", "startDate", "endDate", "ReturnDateView" } },
            { "Sale", new[] { "ReferenceCopy", "BareCodeCopy", "DateView", "QuantityView", "PriceView", "TotalPriceView",
                "BenefMatriculeView", "BenefLastnameView", "BenefFirstnameView", "CategoryCopyView", "MediumCopyView" } },
            { "Reference", new[] { "name", "reference", "type" } },
            { "Beneficiairy", new[] { "lastname", "firstname", "contractType", "exitDate", "matricule", "DepositCheckView", "CheckNumberView", "CheckDateView" } },
        };

        /// <summary>
        /// The references of CopyList, under the header its grid shows.
        /// </summary>
        public static void ToExcel(IEnumerable items)
        {
            ToExcel(new List<string> { "Nom", "Référence", "Type" }, items);
        }

        public static void ToExcel(List<string> header, IEnumerable items, string mode = "")
        {
            Excel.Application excel = new Excel.Application();
            Excel.Workbook workbook = excel.Workbooks.Add();
            Excel.Worksheet sheet = (Excel.Worksheet)workbook.ActiveSheet;
            for (int c = 0; c < header.Count; c++)
            {
                sheet.Cells[1, c + 1] = header[c];
            }
            int row = 2;
            foreach (object item in items)
            {
                string[] paths = columns[item.GetType().Name + mode];
                // A header that leaves out the grid's last columns leaves out their values too.
                for (int c = 0; c < paths.Length && c < header.Count; c++)
                {
                    sheet.Cells[row, c + 1] = CellValue(item, paths[c]);
                }
                row++;
            }
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Export_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx");
            workbook.SaveAs(file);
            workbook.Close();
            excel.Quit();
            Process.Start(file);
        }

        /// <summary>
        /// Follows a dotted property path; dates are written as the lists show them.
        /// </summary>
        private static string CellValue(object item, string path)
        {
            foreach (string name in path.Split('.'))
            {
                if (item == null)
                {
                    return "";
                }
                item = item.GetType().GetProperty(name).GetValue(item);
            }
            return item is DateTime date ? date.ToString("dd/MM/yyyy") : Convert.ToString(item);
        }
    }
}
