// Stand-in for Microsoft Excel, a host program reached through COM interop, which does not exist
// here: the few interop members the program calls, reading and writing real .xlsx files through
// ClosedXML.
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        public Workbook Add()
        {
            XLWorkbook book = new XLWorkbook();
            book.AddWorksheet("Feuil1");
            return new Workbook(book);
        }

        public Workbook Open(string fileName)
        {
            return new Workbook(new XLWorkbook(fileName));
        }
    }

    public class Workbook
    {
        private readonly XLWorkbook book;

        internal Workbook(XLWorkbook book)
        {
            this.book = book;
        }

        public object ActiveSheet
        {
            get { return new Worksheet(book.Worksheet(1)); }
        }

        public void SaveAs(string fileName)
        {
            book.SaveAs(fileName);
        }

        public void Close()
        {
            book.Dispose();
        }
    }

    public class Worksheet
    {
        private readonly IXLWorksheet sheet;

        internal Worksheet(IXLWorksheet sheet)
        {
            this.sheet = sheet;
        }

        public Range Cells
        {
            get { return new Range(sheet, 1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber); }
        }

        public Range UsedRange
        {
            get
            {
                IXLRange used = sheet.RangeUsed();
                return used == null
                    ? new Range(sheet, 1, 1, 0, 0)
                    : new Range(sheet, used.FirstRow().RowNumber(), used.FirstColumn().ColumnNumber(), used.RowCount(), used.ColumnCount());
            }
        }
    }

    /// <summary>
    /// A block of cells. Rows and Columns count the block's rows and columns, Cells its cells;
    /// the indexer takes a cell by row and column counted from 1 inside the block.
    /// </summary>
    public class Range
    {
        private readonly IXLWorksheet sheet;
        private readonly int firstRow, firstColumn, rowCount, columnCount, count;

        internal Range(IXLWorksheet sheet, int firstRow, int firstColumn, int rowCount, int columnCount, int count = -1)
        {
            this.sheet = sheet;
            this.firstRow = firstRow;
            this.firstColumn = firstColumn;
            this.rowCount = rowCount;
            this.columnCount = columnCount;
            this.count = count < 0 ? rowCount * columnCount : count;
        }

        public Range Rows
        {
            get { return new Range(sheet, firstRow, firstColumn, rowCount, columnCount, rowCount); }
        }

        public Range Columns
        {
            get { return new Range(sheet, firstRow, firstColumn, rowCount, columnCount, columnCount); }
        }

        public Range Cells
        {
            get { return new Range(sheet, firstRow, firstColumn, rowCount, columnCount); }
        }

        public int Count
        {
            get { return count; }
        }

        public dynamic this[object row, object column]
        {
            get { return new Range(sheet, firstRow + System.Convert.ToInt32(row) - 1, firstColumn + System.Convert.ToInt32(column) - 1, 1, 1); }
            set { this[row, column].Value2 = value; }
        }

        /// <summary>
        /// The value of the block's first cell: null when empty, else a number, text or boolean.
        /// </summary>
        public object Value2
        {
            get
            {
                IXLCell cell = sheet.Cell(firstRow, firstColumn);
                return cell.IsEmpty() ? null : cell.Value;
            }
            set { sheet.Cell(firstRow, firstColumn).Value = value; }
        }
    }
}
