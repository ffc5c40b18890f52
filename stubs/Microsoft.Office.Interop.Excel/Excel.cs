// Stand-in for Microsoft.Office.Interop.Excel: Excel, the host, can't run here. It holds only the
// types and members that SpecialOfferTemplate uses and does their work on .xls files through NPOI.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NPOI.HSSF.Record;
using NPOI.HSSF.Record.Crypto;
using NPOI.HSSF.UserModel;
using NPOI.POIFS.Crypt;
using NPOI.POIFS.FileSystem;
using NPOI.SS;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NpoiHAlign = NPOI.SS.UserModel.HorizontalAlignment;
using NpoiVAlign = NPOI.SS.UserModel.VerticalAlignment;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Only the members that are used are declared. Their values are Excel's own constants.
    /// </summary>
    public enum XlBorderWeight { xlThin = 2 }
    public enum XlColorIndex { xlColorIndexAutomatic = -4105 }
    public enum XlVAlign { xlVAlignCenter = -4108, xlVAlignTop = -4160 }
    public enum XlHAlign { xlHAlignLeft = -4131 }
    public enum XlDVType { xlValidateDecimal = 2, xlValidateList = 3, xlValidateDate = 4 }
    public enum XlDVAlertStyle { xlValidAlertStop = 1 }
    public enum XlFormatConditionOperator { xlBetween = 1, xlGreaterEqual = 7 }

    public class Application
    {
        readonly Workbooks workbooks = new Workbooks();
        bool quit;

        // As with Excel, an application that has quit can't be used again.
        public Workbooks Workbooks
        {
            get
            {
                if (quit) throw new InvalidOperationException("The Excel application has quit.");
                return workbooks;
            }
        }

        // A workbook is read whole on Open, so nothing stays open to end; Quit only marks the
        // application as ended.
        public void Quit() { quit = true; }
    }

    /// <summary>
    /// Unlike Excel, which starts a process, this only creates an in-memory object.
    /// </summary>
    public class ApplicationClass : Application { }

    public class Workbooks
    {
        /// <summary>
        /// Every argument but Filename is ignored here. Excel uses Password to open a file
        /// encrypted with a password of its own, which this stub refuses.
        /// </summary>
        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password, object WriteResPassword,
            object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable, object Notify, object Converter,
            object AddToMru, object Local, object CorruptLoad)
        {
            using (FileStream stream = File.OpenRead(Filename))
            {
                POIFSFileSystem file = new POIFSFileSystem(stream);
                Decrypt(file);
                return new Workbook(new HSSFWorkbook(file));
            }
        }

        // A workbook whose structure is protected is saved encrypted with the built-in password (by
        // Calc with RC4, the kind read here). NPOI 2.7 reads no encrypted workbook, so its records are
        // decrypted here first.
        static void Decrypt(POIFSFileSystem file)
        {
            byte[] data;
            using (DocumentInputStream input = file.CreateDocumentInputStream("Workbook"))
            {
                data = new byte[input.Available()];
                input.ReadFully(data);
            }
            int filePass = 4 + BitConverter.ToUInt16(data, 2);
            if (BitConverter.ToUInt16(data, filePass) != FilePassRecord.sid) return;
            // FILEPASS: type 1 (RC4) and version 1.1, then the salt, the verifier and its hash.
            if (BitConverter.ToUInt16(data, filePass + 4) != 1 || BitConverter.ToUInt32(data, filePass + 6) != 0x00010001)
                throw new NotSupportedException("The workbook is encrypted in a way the stand-in does not read.");
            Biff8EncryptionKey key = Biff8EncryptionKey.Create(data.Skip(filePass + 10).Take(16).ToArray());
            if (!key.Validate(data.Skip(filePass + 26).Take(16).ToArray(), data.Skip(filePass + 42).Take(16).ToArray()))
                throw new UnauthorizedAccessException("The workbook is protected by a password of its own.");
            int start = filePass + 4 + BitConverter.ToUInt16(data, filePass + 2);
            // Headers are plain, and so are BOF and INTERFACEHDR records and a BOUNDSHEET's stream
            // position, but the key stream runs on over every byte.
            Biff8RC4 rc4 = new Biff8RC4(start, key);
            MemoryStream plain = new MemoryStream();
            plain.Write(data, 0, filePass);
            for (int at = start; at + 4 <= data.Length; at += 4 + BitConverter.ToUInt16(data, at + 2))
            {
                int sid = BitConverter.ToUInt16(data, at), size = BitConverter.ToUInt16(data, at + 2);
                byte[] body = new byte[size];
                Array.Copy(data, at + 4, body, 0, size);
                rc4.SkipTwoBytes();
                rc4.SkipTwoBytes();
                rc4.Xor(body, 0, size);
                int clear = sid == BOFRecord.sid || sid == InterfaceHdrRecord.sid ? size : sid == BoundSheetRecord.sid ? 4 : 0;
                Array.Copy(data, at + 4, body, 0, clear);
                plain.Write(data, at, 4);
                plain.Write(body, 0, size);
            }
            plain.Position = 0;
            file.CreateOrUpdateDocument(plain, "Workbook");
        }
    }

    public class Workbook
    {
        internal readonly HSSFWorkbook Book;
        internal readonly IFormulaEvaluator Evaluator;
        internal readonly DataFormatter Formatter = new DataFormatter();

        internal Workbook(HSSFWorkbook book)
        {
            Book = book;
            Evaluator = new HSSFFormulaEvaluator(book);
        }

        public Sheets Worksheets { get { return new Sheets(this); } }

        public Names Names { get { return new Names(Book); } }

        ProtectRecord Protection { get { return (ProtectRecord)Book.Workbook.FindFirstRecordBySid(ProtectRecord.sid); } }

        PasswordRecord Password { get { return (PasswordRecord)Book.Workbook.FindFirstRecordBySid(PasswordRecord.sid); } }

        /// <summary>
        /// Structure and Windows are ignored here, and protection is always turned on. Excel
        /// protects structure or windows as these arguments say.
        /// </summary>
        public void Protect(object Password, object Structure, object Windows)
        {
            Protection.Protect = true;
            this.Password.Password = CryptoFunctions.CreateXorVerifier1((string)Password);
        }

        public void Unprotect(object Password)
        {
            CheckPassword(Protection.Protect, this.Password.Password, Password);
            Protection.Protect = false;
            this.Password.Password = 0;
        }

        internal static void CheckPassword(bool isProtected, int hash, object password)
        {
            if (isProtected && (short)hash != (short)CryptoFunctions.CreateXorVerifier1((string)password))
                throw new UnauthorizedAccessException("The password you supplied is not correct.");
        }

        public void SaveCopyAs(object Filename)
        {
            using (FileStream stream = File.Create((string)Filename))
            {
                Book.Write(stream);
            }
        }

        // Changes live only in memory until SaveCopyAs, so closing without saving drops them.
        public void Close(object SaveChanges, object Filename, object RouteWorkbook) { }
    }

    public class Sheets
    {
        readonly Workbook book;

        internal Sheets(Workbook book) { this.book = book; }

        /// <summary>
        /// Only a sheet name is accepted here. Excel also takes a 1-based sheet number.
        /// </summary>
        public object this[object Index]
        {
            get
            {
                ISheet sheet = book.Book.GetSheet((string)Index);
                if (sheet == null) throw new ArgumentException("Invalid index: no sheet " + Index);
                return new Worksheet(book, (HSSFSheet)sheet);
            }
        }
    }

    public class Names
    {
        readonly HSSFWorkbook book;

        internal Names(HSSFWorkbook book) { this.book = book; }

        /// <summary>
        /// Only RefersToR1C1 is read here. Excel also accepts the reference as RefersTo in A1
        /// style.
        /// </summary>
        public object Add(object Name, object RefersTo, object Visible, object MacroType, object ShortcutKey, object Category,
            object NameLocal, object RefersToLocal, object CategoryLocal, object RefersToR1C1, object RefersToR1C1Local)
        {
            IName name = book.GetName((string)Name);
            if (name == null)
            {
                name = book.CreateName();
                name.NameName = (string)Name;
            }
            // NPOI takes A1 references: R2C5 becomes $E$2.
            name.RefersToFormula = Regex.Replace(((string)RefersToR1C1).TrimStart('='), @"R(\d+)C(\d+)",
                m => "$" + CellReference.ConvertNumToColString(int.Parse(m.Groups[2].Value) - 1) + "$" + m.Groups[1].Value);
            return name;
        }
    }

    public class Worksheet
    {
        internal readonly Workbook Book;
        internal readonly HSSFSheet Sheet;

        internal Worksheet(Workbook book, HSSFSheet sheet)
        {
            Book = book;
            Sheet = sheet;
        }

        public Rows Rows { get { return new Rows(); } }

        public Hyperlinks Hyperlinks { get { return new Hyperlinks(); } }

        // Cell1 is a cell, the first corner of an area, or a workbook name, which may lie on another sheet.
        public Range get_Range(object Cell1, object Cell2)
        {
            IName name = Book.Book.GetName((string)Cell1);
            if (name != null)
            {
                AreaReference area = new AreaReference(name.RefersToFormula, SpreadsheetVersion.EXCEL97);
                Worksheet owner = new Worksheet(Book, (HSSFSheet)Book.Book.GetSheet(area.FirstCell.SheetName));
                return new Range(owner, area.FirstCell, area.LastCell);
            }
            CellReference first = new CellReference((string)Cell1);
            return new Range(this, first, Cell2 is string ? new CellReference((string)Cell2) : first);
        }

        /// <summary>
        /// Only the password is applied here. Excel also applies the DrawingObjects, Contents and
        /// Allow options.
        /// </summary>
        public void Protect(object Password, object DrawingObjects, object Contents, object Scenarios, object UserInterfaceOnly,
            object AllowFormattingCells, object AllowFormattingColumns, object AllowFormattingRows, object AllowInsertingColumns,
            object AllowInsertingRows, object AllowInsertingHyperlinks, object AllowDeletingColumns, object AllowDeletingRows,
            object AllowSorting, object AllowFiltering, object AllowUsingPivotTables)
        {
            Sheet.ProtectSheet((string)Password);
        }

        public void Unprotect(object Password)
        {
            Workbook.CheckPassword(Sheet.Protect, Sheet.Password, Password);
            Sheet.ProtectSheet(null);
        }

        /// <summary>
        /// Replace is ignored here. In Excel, false adds the sheet to the current selection.
        /// </summary>
        public void Select(object Replace)
        {
            int index = Book.Book.GetSheetIndex(Sheet);
            Book.Book.SetActiveSheet(index);
            Book.Book.SetSelectedTab(index);
        }
    }

    public class Rows
    {
        /// <summary>
        /// This is fixed at the .xls limit of 65,536 rows, which matches Excel only for workbooks
        /// in that format.
        /// </summary>
        public int Count { get { return SpreadsheetVersion.EXCEL97.MaxRows; } }
    }

    public class Hyperlinks
    {
        /// <summary>
        /// ScreenTip is ignored here, whereas Excel shows it as the link's tip.
        /// </summary>
        public object Add(object Anchor, string Address, object SubAddress, object ScreenTip, object TextToDisplay)
        {
            // An empty address links to a place in this workbook, given as SubAddress.
            HSSFHyperlink link = new HSSFHyperlink(Address == "" ? HyperlinkType.Document : HyperlinkType.Url);
            link.Address = Address == "" ? (string)SubAddress : Address;
            ICell cell = ((Range)Anchor).Cells().First();
            cell.Hyperlink = link;
            cell.SetCellValue((string)TextToDisplay);
            return link;
        }
    }

    public class Range
    {
        internal readonly Worksheet Owner;
        readonly int top, left, bottom, right;

        internal Range(Worksheet owner, CellReference first, CellReference last)
        {
            Owner = owner;
            top = Math.Min(first.Row, last.Row);
            bottom = Math.Max(first.Row, last.Row);
            left = Math.Min(first.Col, last.Col);
            right = Math.Max(first.Col, last.Col);
        }

        internal CellRangeAddress Area { get { return new CellRangeAddress(top, bottom, left, right); } }

        ICell TopLeft { get { IRow row = Owner.Sheet.GetRow(top); return row == null ? null : row.GetCell(left); } }

        internal IEnumerable<ICell> Cells()
        {
            for (int r = top; r <= bottom; r++)
                for (int c = left; c <= right; c++)
                    yield return CellUtil.GetCell(CellUtil.GetRow(r, Owner.Sheet), c);
        }

        // Numbers come back as double and text as string, as from Excel; an empty cell gives null.
        public object Value2
        {
            // Only the top-left cell is read here. Excel returns a two-dimensional array for a
            // range of several cells and an error code for an error cell.
            get
            {
                ICell cell = TopLeft;
                CellType type = cell == null ? CellType.Blank : cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                switch (type)
                {
                    case CellType.Numeric: return cell.NumericCellValue;
                    case CellType.String: return cell.StringCellValue;
                    case CellType.Boolean: return cell.BooleanCellValue;
                    default: return null;
                }
            }
            set
            {
                foreach (ICell cell in Cells())
                {
                    if (value == null) cell.SetBlank();
                    else if (value is string) cell.SetCellValue((string)value);
                    else if (value is bool) cell.SetCellValue((bool)value);
                    else cell.SetCellValue(Convert.ToDouble(value));
                }
            }
        }

        // The shown text of the first cell, in its number or date format.
        public object Text { get { return Owner.Book.Formatter.FormatCellValue(TopLeft, Owner.Book.Evaluator); } }

        public string Formula { set { foreach (ICell cell in Cells()) cell.SetCellFormula(value.TrimStart('=')); } }

        public bool Locked { set { Style(CellUtil.LOCKED, value); } }

        public bool WrapText { set { Style(CellUtil.WRAP_TEXT, value); } }

        public XlVAlign VerticalAlignment
        {
            set { Style(CellUtil.VERTICAL_ALIGNMENT, value == XlVAlign.xlVAlignTop ? NpoiVAlign.Top : NpoiVAlign.Center); }
        }

        // xlHAlignLeft is the one horizontal alignment the stand-in knows.
        public XlHAlign HorizontalAlignment { set { Style(CellUtil.ALIGNMENT, NpoiHAlign.Left); } }

        public Interior Interior { get { return new Interior(this); } }

        public Font Font { get { return new Font(this); } }

        public Validation Validation { get { return new Validation(this); } }

        internal void Style(string property, object value, params object[] more)
        {
            Dictionary<string, object> properties = new Dictionary<string, object> { { property, value } };
            for (int i = 0; i < more.Length; i += 2) properties[(string)more[i]] = more[i + 1];
            foreach (ICell cell in Cells()) CellUtil.SetCellStyleProperties(cell, properties, false);
        }

        internal void SetFont(short? color, double? size, string name)
        {
            HSSFWorkbook book = Owner.Book.Book;
            foreach (ICell cell in Cells())
            {
                IFont old = cell.CellStyle.GetFont(book);
                short newColor = color ?? old.Color;
                double height = size.HasValue ? size.Value * 20 : old.FontHeight;
                string newName = name ?? old.FontName;
                IFont font = book.FindFont(old.IsBold, newColor, (short)height, newName, old.IsItalic, old.IsStrikeout, old.TypeOffset, old.Underline);
                if (font == null)
                {
                    font = book.CreateFont();
                    font.IsBold = old.IsBold;
                    font.IsItalic = old.IsItalic;
                    font.IsStrikeout = old.IsStrikeout;
                    font.TypeOffset = old.TypeOffset;
                    font.Underline = old.Underline;
                    font.Color = newColor;
                    font.FontHeight = height;
                    font.FontName = newName;
                }
                CellUtil.SetFont(cell, font);
            }
        }

        // Areas that overlap this one are unmerged first, as Excel does; one cell stays unmerged.
        public void Merge(object Across)
        {
            for (int i = Owner.Sheet.NumMergedRegions - 1; i >= 0; i--)
                if (Owner.Sheet.GetMergedRegion(i).Intersects(Area)) Owner.Sheet.RemoveMergedRegion(i);
            if (top != bottom || left != right) Owner.Sheet.AddMergedRegion(Area);
        }

        // xlThin, the one weight used, is a thin line in the automatic colour.
        public void BorderAround(object LineStyle, XlBorderWeight Weight, XlColorIndex ColorIndex, object Color)
        {
            foreach (ICell cell in Cells())
            {
                Dictionary<string, object> sides = new Dictionary<string, object>();
                if (cell.RowIndex == top) sides[CellUtil.BORDER_TOP] = BorderStyle.Thin;
                if (cell.RowIndex == bottom) sides[CellUtil.BORDER_BOTTOM] = BorderStyle.Thin;
                if (cell.ColumnIndex == left) sides[CellUtil.BORDER_LEFT] = BorderStyle.Thin;
                if (cell.ColumnIndex == right) sides[CellUtil.BORDER_RIGHT] = BorderStyle.Thin;
                if (sides.Count > 0) CellUtil.SetCellStyleProperties(cell, sides, false);
            }
        }

        // Values, formulas, styles and merged areas go to the destination's top-left cell onward.
        public void Copy(object Destination)
        {
            Range target = (Range)Destination;
            int rowShift = target.top - top, colShift = target.left - left;
            foreach (ICell source in Cells())
            {
                ICell cell = CellUtil.GetCell(CellUtil.GetRow(source.RowIndex + rowShift, target.Owner.Sheet), source.ColumnIndex + colShift);
                cell.CellStyle = source.CellStyle;
                switch (source.CellType)
                {
                    case CellType.Numeric: cell.SetCellValue(source.NumericCellValue); break;
                    case CellType.String: cell.SetCellValue(source.RichStringCellValue); break;
                    case CellType.Boolean: cell.SetCellValue(source.BooleanCellValue); break;
                    case CellType.Formula: cell.SetCellFormula(source.CellFormula); break;
                    default: cell.SetBlank(); break;
                }
            }
            foreach (CellRangeAddress merged in Owner.Sheet.MergedRegions.Where(m => Area.IsInRange(m.FirstRow, m.FirstColumn) && Area.IsInRange(m.LastRow, m.LastColumn)))
            {
                new Range(target.Owner, new CellReference(merged.FirstRow + rowShift, merged.FirstColumn + colShift),
                    new CellReference(merged.LastRow + rowShift, merged.LastColumn + colShift)).Merge(null);
            }
        }
    }

    public class Interior
    {
        readonly Range range;

        internal Interior(Range range) { this.range = range; }

        // Excel's colour index n is palette entry n + 7 of an .xls file.
        public int ColorIndex
        {
            set { range.Style(CellUtil.FILL_FOREGROUND_COLOR, (short)(value + 7), CellUtil.FILL_PATTERN, FillPattern.SolidForeground); }
        }
    }

    public class Font
    {
        readonly Range range;

        internal Font(Range range) { this.range = range; }

        public double Size { set { range.SetFont(null, value, null); } }

        public int ColorIndex { set { range.SetFont((short)(value + 7), null, null); } }

        public string Name { set { range.SetFont(null, null, value); } }
    }

    public class Validation
    {
        readonly Range range;

        internal Validation(Range range) { this.range = range; }

        HSSFSheet Sheet { get { return range.Owner.Sheet; } }

        public void Delete() { Replace(null); }

        // Excel numbers its operators and alert styles from 1, the file format from 0.
        public void Add(XlDVType Type, object AlertStyle, object Operator, object Formula1, object Formula2)
        {
            IDataValidationHelper helper = Sheet.GetDataValidationHelper();
            int op = Convert.ToInt32(Operator) - 1;
            string first = (string)Formula1, second = Formula2 as string;
            IDataValidationConstraint constraint =
                Type == XlDVType.xlValidateList ? helper.CreateFormulaListConstraint(first.TrimStart('=')) :
                Type == XlDVType.xlValidateDate ? helper.CreateDateConstraint(op, first, second, "yyyy-M-d") :
                helper.CreateDecimalConstraint(op, first, second);
            IDataValidation validation = helper.CreateValidation(constraint, new CellRangeAddressList(range.Area.FirstRow, range.Area.LastRow, range.Area.FirstColumn, range.Area.LastColumn));
            validation.ErrorStyle = Convert.ToInt32(AlertStyle) - 1;
            validation.ShowErrorBox = true;
            Sheet.AddValidationData(validation);
        }

        public bool IgnoreBlank { set { Replace(dv => dv.EmptyCellAllowed = value); } }

        public bool InCellDropdown { set { Replace(dv => dv.SuppressDropDownArrow = !value); } }

        // Changes (or, with no change, drops) the validations over this range. A validation's record
        // is made when it is added, and NPOI removes the first record equal to the one named, which
        // may be another's, so all are taken off and put back.
        void Replace(Action<IDataValidation> change)
        {
            List<IDataValidation> all = Sheet.GetDataValidations();
            foreach (IDataValidation dv in all) Sheet.RemoveDataValidation(dv);
            foreach (IDataValidation dv in all)
            {
                if (dv.Regions.CellRangeAddresses.Any(a => a.Intersects(range.Area)))
                {
                    if (change == null) continue;
                    change(dv);
                }
                Sheet.AddValidationData(dv);
            }
        }
    }
}
