/*
 * Builds a special-offer workbook from an Excel template and later reads a filled-in copy back
 * into SQL Server. Generation copies the template, writes the month's date range, the template
 * type and lookup lists from the database onto the DataSource sheet, names those lists, shapes the
 * Summary and Activities sheets, attaches dropdowns that point at the names, then protects the
 * workbook and saves it under a per-branch, per-month name. Reading opens an uploaded workbook,
 * checks the DataSource flag cell and template type, and turns each titled block on the Activities
 * sheet into one specialOffer row. Both paths rely on the same sheet names, password and
 * DataSource cell layout, and both report their result string through the callback.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Microsoft.Office.Interop.Excel;
using Common;
using System.Configuration;
using System.IO;

namespace ElnoZa.SpecialOffer.ExcelEngine
{
    /// <summary>
    /// Creates and reads back special-offer workbooks; one instance is bound to one template type,
    /// target month and file path.
    /// </summary>
    public class SpecialOfferTemplate
    {
     
        /// <summary>
        /// Sheet that holds the month, the template type, the check flag and the lookup lists that
        /// dropdowns refer to.
        /// </summary>
        const string DataSourceSheet = "DataSource";
        const string SummarySheet = "Summary";
        const string TemplateSheet = "Template";

        /// <summary>
        /// Sheet where the user fills in offer blocks; it is written by CreatePlanActivitySheet and
        /// scanned by ReadActivitySheet.
        /// </summary>
        const string NewPlanSheet = "Activities";
        /// <summary>
        /// Workbook name on the Template sheet for the block that is copied to the top of the
        /// Activities sheet.
        /// </summary>
        const string PlanActivityRange = "PlanActivity";        
        
        /// <summary>
        /// Month key format, written to DataSource A6 and Summary D4 and used in output file names.
        /// </summary>
        const string PlanDateFormat = "yyyyMM";
        
        const string TemplatePassword = "password";
        /// <summary>
        /// Column A text that marks the first row of an offer block; ReadActivitySheet compares
        /// against it exactly.
        /// </summary>
        const string ActStartDateTitle = "Start Date *";

        const string PlanPaymentStartName = "Planned Expense *";
        const string PlanPaymentTotalName = "Sum";

        const string connectionString = "Integrated Security=SSPI;Initial Catalog=ElnoZa2000;Data Source=(local)";
        /// <summary>
        /// Output folder prefix when generating, full path of the uploaded workbook when reading.
        /// </summary>
        string _filePath;
        /// <summary>
        /// Written to DataSource A7 on generation and compared case-insensitively against A7 on
        /// upload.
        /// </summary>
        string _templatetype;
        /// <summary>
        /// Invoked with the result message ("OK" or the error text) at the end of every generate or
        /// read run.
        /// </summary>
        ThreadCallback _callback;
        /// <summary>
        /// Always the first day of the month, at midnight, set by each constructor.
        /// </summary>
        DateTime _date;
        /// <summary>
        /// An empty value makes the parameterless GenerateTemplate produce one workbook per sales
        /// territory.
        /// </summary>
        string _branchID;
        string _operatorID; 
        /// <summary>
        /// Boundaries used by ConvertExcelDateToDBStr to map Excel day serials onto real dates.
        /// </summary>
        static readonly DateTime march1st1900 = new DateTime(1900, 3, 1);
        static readonly DateTime december31st1899 = new DateTime(1899, 12, 31);
        static readonly TimeSpan after1stMarchAdjustment = new TimeSpan(1, 0, 0, 0);

        /// <summary>
        /// Leaves the branch empty, so GenerateTemplate() builds a workbook for every territory.
        /// </summary>
        public SpecialOfferTemplate(string templateType, string filePath, DateTime templateDate, ThreadCallback callback)
        {
            _templatetype = templateType;
            // Rebuilds the date from year and month only, so any day within a month becomes
            // midnight on the first of that month.
            _date =DateTime.Parse(templateDate.Year+"-"+templateDate.Month+"-1");
            _filePath = filePath;
            _callback = callback;
            _branchID = "";
        }

        public SpecialOfferTemplate(string templateType, string branchID, string filePath, DateTime templateDate, ThreadCallback callback)
        {
            _templatetype = templateType;
            _filePath = filePath;
            _date = DateTime.Parse(templateDate.Year + "-" + templateDate.Month + "-1");
            _callback = callback;
            _branchID = branchID;
        }

        /// <summary>
        /// Same as the branch constructor, plus the operator ID, which the shown code stores but
        /// does not read.
        /// </summary>
        public SpecialOfferTemplate(string templateType, string branchID, string filePath,string userID, DateTime templateDate, ThreadCallback callback)
        {
            _templatetype = templateType;
            _filePath = filePath;
            _date = DateTime.Parse(templateDate.Year + "-" + templateDate.Month + "-1");
            _callback = callback;
            _branchID = branchID;
            _operatorID = userID;
        }

        #region Create Template

        /// <summary>
        /// With no branch set, loops over all SalesTerritory rows and generates one file per Name;
        /// each call runs the callback separately.
        /// </summary>
        public void GenerateTemplate()
        {
            if (_branchID == "")
            {
                string sqlbranch = "SELECT * FROM SalesTerritory";
                DataSet dsbranch = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, sqlbranch);
                foreach (DataRow dr in dsbranch.Tables[0].Rows)
                {
                    GenerateTemplate(dr["Name"].ToString());
                }
            }
            else
            { 
                GenerateTemplate(_branchID);
            }
        }
        /// <summary>
        /// Produces &lt;_filePath&gt;Special_Offer_&lt;branch&gt;_&lt;yyyyMM&gt;_Template.xls and
        /// returns "OK" or the error text; _filePath is concatenated directly, so it must end with
        /// a separator to name a folder.
        /// </summary>
        public string GenerateTemplate(string  branchID)
        {
            string Msg="OK";
            Microsoft.Office.Interop.Excel.Application objExcel = null;
            Microsoft.Office.Interop.Excel.Workbook objWorkbook = null;
            DateTime dateBegin = _date;
            // The range runs from the first of the month to the first of the next month; both ends
            // go to DataSource A4 and A5.
            DateTime dateEnd = _date.AddMonths(1);
            string templatePath = GetConfigPath();

            // Shared stem for both names: the final file gets _Template.xls, the working copy
            // _Template_Temp.xls.
            string tempFileName = _filePath + "Special_Offer_"+ branchID + "_" + _date.ToString(PlanDateFormat);
            string fileName; 
            try
            {
                templatePath = templatePath + "\\Template.xls";
                fileName = tempFileName + "_Template.xls";
                tempFileName = tempFileName + "_Template_Temp.xls";
                //open excel
                objExcel = new Microsoft.Office.Interop.Excel.ApplicationClass();
                objWorkbook = objExcel.Workbooks.Open(templatePath, Missing.Value, Missing.Value,Missing.Value,Missing.Value,Missing.Value,Missing.Value,
                    Missing.Value,Missing.Value,Missing.Value,Missing.Value,Missing.Value,Missing.Value,Missing.Value,Missing.Value); 

                // Workbook-level protection is lifted before the copy so the copy can have its
                // sheets and names changed.
                objWorkbook.Unprotect(TemplatePassword);
                objWorkbook.SaveCopyAs(tempFileName);
                objWorkbook.Close(false, Missing.Value, Missing.Value);
                // The template is copied and then closed, so the source file is never changed; all
                // edits go to the temporary copy, which a new Excel opens once this one has quit.
                objExcel.Quit();
                objExcel = new Microsoft.Office.Interop.Excel.ApplicationClass();

                objWorkbook = objExcel.Workbooks.Open(tempFileName, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                    Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);

                Microsoft.Office.Interop.Excel.Range rng = null;
                Microsoft.Office.Interop.Excel.Worksheet ws;
                //data source sheet
                ws = (Microsoft.Office.Interop.Excel.Worksheet)objWorkbook.Worksheets[DataSourceSheet];
                // DataSource is filled first because it creates the workbook names (ActionStatus,
                // PromotionType, UserList) that the list validations below refer to by name.
                LoadDataSource(ws, objWorkbook, dateBegin, dateEnd);

                ws = (Microsoft.Office.Interop.Excel.Worksheet)objWorkbook.Worksheets[SummarySheet];
                // Each sheet is unprotected before it is changed and protected again afterwards;
                // Locked flags set in between only take effect once protection is back on.
                ws.Unprotect(TemplatePassword);
                CreatePlanSummarySheet(ws, branchID, dateBegin, dateEnd);
                // Selecting the Summary sheet makes it the sheet shown when the saved file opens.
                ws.Select(Missing.Value);

                //Plan Activities sheet
                ws = (Microsoft.Office.Interop.Excel.Worksheet)objWorkbook.Worksheets[NewPlanSheet];
                ws.Unprotect(TemplatePassword);
                CreatePlanActivitySheet(objWorkbook, ws, dateBegin, dateEnd,"N");
               
                // Dropdowns on the Activities sheet: status in E4, promotion type in B4, cost
                // centre in C10:C13, account code in D10:D13.
                rng = ws.get_Range("E4", Missing.Value);
                AddListValidate(rng, "ActionStatus");
                rng = ws.get_Range("B4", Missing.Value);
                AddListValidate(rng, "PromotionType");
                rng = ws.get_Range("C10","C13");
                AddListValidate(rng, "CostCenter");
                rng = ws.get_Range("D10","D13");
                AddListValidate(rng, "AccountCode");
                            

                ws.Protect(TemplatePassword, Missing.Value, Missing.Value, Missing.Value,Missing.Value, 
                    Missing.Value, Missing.Value, Missing.Value, Missing.Value,Missing.Value, Missing.Value,
                    Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);

                ws = (Microsoft.Office.Interop.Excel.Worksheet)objWorkbook.Worksheets[SummarySheet];
                ws.Protect(TemplatePassword, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                    Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                    Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);

                // The Template sheet gets the same dropdowns so that blocks copied from it later
                // carry them too.
                ws = (Microsoft.Office.Interop.Excel.Worksheet)objWorkbook.Worksheets[TemplateSheet];
                rng = ws.get_Range("B4", Missing.Value);
                AddListValidate(rng, "PromotionType");
                rng = ws.get_Range("E4", Missing.Value);
                AddListValidate(rng, "ActionStatus");
                rng = ws.get_Range("C10", "C13");
                AddListValidate(rng, "CostCenter");
                rng = ws.get_Range("D10", "D13");
                AddListValidate(rng, "AccountCode");
               

                // The whole workbook is protected last, then copied to the final name while the
                // temporary file stays open.
                objWorkbook.Protect(TemplatePassword, Missing.Value, Missing.Value);
                
                objWorkbook.SaveCopyAs(fileName);

            }
            catch (Exception ex)
            {
                // A failure message starts with a space, so it can never equal "OK".
                Msg = " " + ex.Message;
            }
            finally
            {
                if (objWorkbook != null)
                {
                    objWorkbook.Close(false, Missing.Value, Missing.Value);
                }
                if (objExcel != null)
                {
                    objExcel.Quit();
                }
                // The temporary copy is removed on success and on failure alike, after Excel has
                // quit.
                File.Delete(tempFileName);

                // The callback receives the same message that is returned, after cleanup has
                // finished.
                if (_callback != null)
                {
                    _callback(Msg);
                }
            }
            return Msg;
        }

        /// <summary>
        /// Pastes the Template sheet's PlanActivity block at A1 of the target sheet, then locks and
        /// colours the cell pairs that should only be chosen from.
        /// </summary>
        private void CreatePlanActivitySheet(Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.Worksheet ws, DateTime beginDate, DateTime endDate, string type)
        {
            int startRow = 1;
            Microsoft.Office.Interop.Excel.Worksheet planTempWS=(Microsoft.Office.Interop.Excel.Worksheet)wb.Worksheets[TemplateSheet];
            Microsoft.Office.Interop.Excel.Range rngSrc = planTempWS.get_Range(PlanActivityRange, Missing.Value);
            Microsoft.Office.Interop.Excel.Range rngDest = ws.get_Range("A" + startRow.ToString(), Missing.Value);
            // Range.Copy to a destination copies values, formats and validation along with the
            // block.
            rngSrc.Copy(rngDest);
            ws.Unprotect(TemplatePassword);

            rngDest = ws.get_Range("I" + startRow.ToString(), Missing.Value);
            rngDest.Locked = true;

            // Each pair of cells is merged into one blank, locked, shaded field.
            rngDest = ws.get_Range("H2", "I2");
            MakeSelectOnlyRange(rngDest, "");

            rngDest = ws.get_Range("B3", "C3");
            MakeSelectOnlyRange(rngDest, "");

            rngDest = ws.get_Range("E3", "F3");
            MakeSelectOnlyRange(rngDest, "");

            rngDest = ws.get_Range("H3", "I3");
            MakeSelectOnlyRange(rngDest, "");
        }

        /// <summary>
        /// Writes the branch into A1 and a read-only B4, the yyyyMM month into a read-only D4, and
        /// prepares F4 as a blank select-only field.
        /// </summary>
        private void CreatePlanSummarySheet(Microsoft.Office.Interop.Excel.Worksheet ws, string branch, DateTime beginDate, DateTime endDate)
        {
            // A null branch is written as an empty string.
            ws.get_Range("A1", Missing.Value).Value2 = branch??"";

            MakeReadOnlyRange(ws.get_Range("B4", Missing.Value), branch);
            // column c is not used for split space for input
            MakeReadOnlyRange(ws.get_Range("D4", Missing.Value), beginDate.ToString(PlanDateFormat));
                            
            MakeSelectOnlyRange(ws.get_Range("F4", Missing.Value), "");
           
        }

        /// <summary>
        /// Writes the header cells that ReadDataSource later reads back, then fills the lookup
        /// lists and their workbook names.
        /// </summary>
        private void LoadDataSource(Microsoft.Office.Interop.Excel.Worksheet ws, Microsoft.Office.Interop.Excel.Workbook wb, DateTime beginDate, DateTime endDate)
        {
            // The check flag starts at 0; ReadTemplate rejects an upload unless this cell reads 1.
            ws.get_Range("A1", Missing.Value).Value2 = 0;

            // Dates are written as yyyy-MM-dd text so that DateTime.Parse in ReadDataSource can
            // read them back.
            ws.get_Range("A4", Missing.Value).Value2 = beginDate.ToString("yyyy-MM-dd");
            ws.get_Range("A5", Missing.Value).Value2 = endDate.ToString("yyyy-MM-dd");
            ws.get_Range("A6", Missing.Value).Value2 = beginDate.ToString(PlanDateFormat);
            ws.get_Range("A7", Missing.Value).Value2 = _templatetype;                       
            
            LoadActionStatus(wb, ws);
            LoadPromotionType(wb, ws);
            LoadUserDataSource(wb,ws,beginDate.ToString(PlanDateFormat));
            LoadCategoryDataSource(ws);

        }

        /// <summary>
        /// Lists sales representatives from row 2 down: ID in column B, "ID-name" in column C, and
        /// names B2:C(last) as UserList.
        /// </summary>
        private void LoadUserDataSource(Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.Worksheet ws, string yearmonth)
        {

            string strdate = yearmonth.Substring(0, 4) + "-" + yearmonth.Substring(4) + "-01";

            string strsql = "SELECT employeeId, FirstName + ' ' + middleName + ' ' + LastName as EName FROM Employee WHERE Title='Sales Representative'"; 
            DataSet ds = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, strsql);
            int i = 2;
            foreach(DataRow dw in ds.Tables[0].Rows)
            {
                ws.get_Range("B" + i, Missing.Value).Value2 = dw["employeeId"].ToString();
                ws.get_Range("C" + i, Missing.Value).Value2 = dw["employeeId"].ToString() + "-" + dw["EName"].ToString();
                i = i + 1;
            }
            // i ends one past the last written row, so three employees give R2C2:R4C3, which is
            // B2:C4.
            wb.Names.Add("UserList", Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
            Missing.Value, "=DataSource!R2C2:R" + (i - 1) + "C3", Missing.Value);
        }

        /// <summary>
        /// Writes each distinct offer type to column E and again to AE from row 2, and names the
        /// column E cells PromotionType.
        /// </summary>
        private void LoadPromotionType(Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.Worksheet ws)
        {
            DataSet ds = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, "select distinct Type FROM specialOffer");
            //for promotion type
            int i = 2;
            foreach (DataRow dw in ds.Tables[0].Rows)
            {
                ws.get_Range("E" + i, Missing.Value).Value2 = dw["Type"].ToString();
                ws.get_Range("AE" + i, Missing.Value).Value2 = dw["Type"].ToString();
                i = i + 1;
            }
            wb.Names.Add("PromotionType", Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                Missing.Value, "=DataSource!R2C5:R" + (i - 1) + "C5", Missing.Value);
        }

        /// <summary>
        /// Writes the three fixed statuses to D2:D4 with their zero-based index in AD2:AD4; i ends
        /// at 5, so ActionStatus covers D2:D4.
        /// </summary>
        private void LoadActionStatus(Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.Worksheet ws)
        {
            int i = 2;
            string[] dictStatus = { "Not started", "On going", "Expired" };
            for (int j = 0; j < dictStatus.Length; ++j)
            {
                ws.get_Range("D" + i, Missing.Value).Value2 = dictStatus[j];
                ws.get_Range("AD" + i, Missing.Value).Value2 = j.ToString();
                ++i;
            }
            wb.Names.Add("ActionStatus", Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                Missing.Value, "=DataSource!R2C4:R" + (i - 1) + "C4", Missing.Value);
        }

        /// <summary>
        /// Writes product category IDs to column F and names to column G from row 2; no workbook
        /// name is created for this list.
        /// </summary>
        private void LoadCategoryDataSource(Microsoft.Office.Interop.Excel.Worksheet ws)
        {
            //Load data for product category
            string strsql = "SELECT ProductCategoryID, Name FROM ProductCategory";
            DataSet ds = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, strsql);
            int i = 2;
            foreach (DataRow dw in ds.Tables[0].Rows)
            {
                ws.get_Range("F" + i, Missing.Value).Value2 = dw["ProductCategoryID"].ToString();
                ws.get_Range("G" + i, Missing.Value).Value2 = dw["Name"].ToString();
                i = i + 1;
            }
            
        }
        #endregion

        #region Read Template
        /// <summary>
        /// Reads an uploaded workbook: checks the flag and template type, then inserts each offer
        /// block; the outcome goes only to the callback.
        /// </summary>
        public void ReadTemplate()
        {
            string Msg="OK";
            Microsoft.Office.Interop.Excel.Application objExcel = null;
            Microsoft.Office.Interop.Excel.Workbook objWorkbook = null;

            // The copy sits beside the upload, with _Temp before the extension, so it is never the
            // upload itself.
            string tempFileName = Path.ChangeExtension(_filePath, null) + "_Temp" + Path.GetExtension(_filePath);
            
            DateTime beginDate;
            DateTime endDate;


            string branchID;
            string yearmonth;
            string templatetype; 
            
            int iChecked = 0;

            try
            {
                objExcel = new Microsoft.Office.Interop.Excel.ApplicationClass();
                objWorkbook = objExcel.Workbooks.Open(_filePath, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                    Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value); 
                // The copy is saved from the original after unprotecting, but all reads below go
                // through the original workbook that is still open.
                objWorkbook.Unprotect(TemplatePassword);
                objWorkbook.SaveCopyAs(tempFileName);
            
                Microsoft.Office.Interop.Excel.Worksheet ws;
                // Read Data Source Sheet
                ws = (Microsoft.Office.Interop.Excel.Worksheet)objWorkbook.Worksheets[DataSourceSheet];
                // A missing or unreadable date in A4 or A5 throws here and ends the run with that
                // message.
                ReadDataSource(ws, out branchID, out yearmonth,out beginDate, out endDate,out iChecked,out templatetype);

                // Only the value 1 passes; 0, any other number or non-numeric text is refused.
                if (iChecked != 1)
                {
                    Msg = "Please verify the data before upload to the server！";
                    throw new Exception(Msg);
                }

                // The comparison ignores case, so "n" and "N" count as the same template type.
                if (templatetype.ToUpper() != this._templatetype.ToUpper())
                {
                    Msg = "The version is not corrected, please verify the document and uploaded again";
                    throw new Exception(Msg);
                }

                ws = (Microsoft.Office.Interop.Excel.Worksheet)objWorkbook.Worksheets[SummarySheet];
                ReadPlanSummary(ws, branchID, yearmonth);

                ws = (Microsoft.Office.Interop.Excel.Worksheet)objWorkbook.Worksheets[NewPlanSheet];
                // Offers inserted before a failure in a later block are not undone here.
                ReadActivitySheet(ws, branchID, "N");
               

            }
            catch (Exception ex)
            {                
                // Unlike generation, the message is stored without a leading space.
                Msg = ex.Message;
            }
            finally
            {
                if (objWorkbook != null)
                {
                    objWorkbook.Close(false, Missing.Value, Missing.Value);
                }
                if (objExcel != null)
                {
                    objExcel.Quit();
                }
                // Excel is closed before the copy is deleted.
                File.Delete(tempFileName);

                if (_callback != null)
                {
                    _callback(Msg);
                }
            }
        }

        /// <summary>
        /// Scans column A from row 1, one row at a time, and stops at the first row where that cell
        /// and the two below it are all blank.
        /// </summary>
        private void ReadActivitySheet(Microsoft.Office.Interop.Excel.Worksheet ws, string branchID, string type)
        {
            string startDateTitle = "";
            string promotionTypeTitle = "";
            string expendTitle = "";

            Microsoft.Office.Interop.Excel.Range rng=null;

            int row=1;
            // Bounded by the sheet's full row count, so the three-blank-row check is what normally
            // ends the loop.
            while (row < ws.Rows.Count)
            {
                try
                {
                    // Cell reads are wrapped so that a failure to read counts as a blank title.
                    startDateTitle = ws.get_Range("A" + row.ToString(), Missing.Value).Text.ToString();
                }
                catch
                {
                    startDateTitle = "";
                }
                try
                {
                    promotionTypeTitle = ws.get_Range("A" + (row + 1).ToString(), Missing.Value).Text.ToString();
                }
                catch
                {
                    promotionTypeTitle = "";
                }
                try
                {
                    expendTitle = ws.get_Range("A" + (row + 2).ToString(), Missing.Value).Text.ToString();
                }
                catch
                {
                    expendTitle = "";
                }

                if (startDateTitle == "" && promotionTypeTitle == "" && expendTitle == "")
                {
                    break;
                }

                // A block covers six rows starting at the title row r: dates and category on r,
                // name, ID and KPI on r+1, type and status on r+2, max quantity and discount on
                // r+3, min quantity on r+4, country on r+5.
                if (startDateTitle == ActStartDateTitle)
                {

                    rng = ws.get_Range("AB" + (row - 1).ToString(), Missing.Value);
                    string str="";
                    try{
                        str=rng.Text.ToString();
                    }catch{
                        str="";
                    }

                    string startDate = ws.get_Range("B" + row.ToString(), Missing.Value).Text.ToString();
                    string endDate = ws.get_Range("E" + row.ToString(), Missing.Value).Text.ToString();
                   
                    // A block with neither start nor end date ends the whole scan, not just this
                    // block.
                    if (startDate == "" && endDate == "")
                    {
                        return;
                    }

                    // Convert.ToDateTime throws on text it cannot parse, which aborts the read
                    // with that message.
                    DateTime begDate = Convert.ToDateTime(startDate);
                    DateTime finDate = Convert.ToDateTime(endDate);

                    string productCategory = ws.get_Range("H" + row.ToString(), Missing.Value).Text.ToString();
                    string productCategoryId = "";
                    try
                    {
                        // Value2 is the raw cell value; an empty cell makes ToString throw, which
                        // is caught and gives "".
                        productCategoryId = ws.get_Range("AH" + row.ToString(), Missing.Value).Value2.ToString();
                    }
                    catch
                    {
                        productCategoryId = "";
                    }

                    row = row + 1;

                    string actName = ws.get_Range("B" + row.ToString(), Missing.Value).Text.ToString();


                    string actID = ws.get_Range("AB" + row.ToString(), Missing.Value).Text.ToString();


                    string salesKPI = ws.get_Range("E" + row.ToString(), Missing.Value).Text.ToString();
                    string salesKPIId = ws.get_Range("AE" + row.ToString(), Missing.Value).Text.ToString();

                    row = row + 1;
                   

                    string promotionType = ws.get_Range("B" + row.ToString(), Missing.Value).Text.ToString();
                    // The display text of the type cell is looked up in the dictionary table for
                    // its ID.
                    string promotionTypeID = SqlHelper.ExecuteScalar(connectionString,CommandType.Text,"SELECT dictID from dictionary where dictType = 'PromotionType' AND dictValue=@dictValue", new SqlParameter("@dictValue", promotionType)).ToString();
                    
                    string actStatus = ws.get_Range("E" + row.ToString(), Missing.Value).Text.ToString();
                    string actStatusText = SqlHelper.ExecuteScalar(connectionString, CommandType.Text, "SELECT dictID from dictionary where dictType = 'ActionStatus' AND dictValue=@dictValue", new SqlParameter("@dictValue", actStatus)).ToString(); 
                    // The status text is mapped to its dictionary ID, which must fit a 16-bit
                    // integer.
                    short actStatusID = Convert.ToInt16(actStatusText);

                    row = row + 1;

                    string maxQuantity = ws.get_Range("B" + row.ToString(), Missing.Value).Text.ToString();
                    string maxQuantityDiscount = ws.get_Range("E" + row.ToString(), Missing.Value).Text.ToString();

                    row = row + 1;
                    string minQuantity = ws.get_Range("B" + row.ToString(), Missing.Value).Text.ToString();

                    row = row + 1;
                    string productCountry = ws.get_Range("B" + row.ToString(), Missing.Value).Text.ToString();
                   
                    // Discount and quantities go through GetNumber, so blank or non-numeric cells
                    // are stored as 0.
                    SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, "insert into specialOffer (Description, DiscountPct, Type, Category, StartDate, EndDate, MinQty, MaxQty, Status) values (@Description, @DiscountPct, @Type, @Category, @StartDate, @EndDate, @MinQty, @MaxQty, @Status)",
                        new SqlParameter("@Description", actName), new SqlParameter("@DiscountPct", GetNumber(maxQuantityDiscount)),
                        new SqlParameter("@Type", promotionType), new SqlParameter("@Category", productCategory),
                        new SqlParameter("@StartDate", begDate), new SqlParameter("@EndDate", finDate),
                        new SqlParameter("@MinQty", GetNumber(minQuantity)), new SqlParameter("@MaxQty", GetNumber(maxQuantity)),
                        new SqlParameter("@Status", actStatusID));
                }
                // After a block, row sits on r+5, so this step resumes the scan at r+6; outside a
                // block it moves one row down.
                row = row + 1;
            }            
        }

        /// <summary>
        /// Runs a query filtered by branch and plan month and returns true if it does not throw;
        /// the data set is not used and ReadTemplate ignores the result.
        /// </summary>
        private bool ReadPlanSummary(Microsoft.Office.Interop.Excel.Worksheet ws, string branchID, string planDate)
        {
            try{
                string strsql="MainBranch = @branchID and PlanDate=@planDate";
                DataSet ds = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, strsql, new SqlParameter("@branchID", branchID), new SqlParameter("@planDate", planDate));

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the DataSource header cells: A1 check flag, A2 branch, A4 and A5 dates, A6 plan
        /// month, A7 template type.
        /// </summary>
        private void ReadDataSource(Microsoft.Office.Interop.Excel.Worksheet ws, out string branchID, out string planDate, out DateTime startDate, out DateTime endDate, out int iChecked,out string templatetype)
        {
            string iValid = ws.get_Range("A1", Missing.Value).Text.ToString();
            branchID = ws.get_Range("A2", Missing.Value).Text.ToString();
            string begDate = ws.get_Range("A4", Missing.Value).Text.ToString();
            string finDate = ws.get_Range("A5", Missing.Value).Text.ToString();
            planDate = ws.get_Range("A6", Missing.Value).Text.ToString();
            templatetype = ws.get_Range("A7", Missing.Value).Text.ToString();

            // DateTime.Parse throws on an empty or unreadable date cell; the exception reaches
            // ReadTemplate.
            startDate = DateTime.Parse(begDate);
            endDate = DateTime.Parse(finDate);

            try
            {
                // Non-numeric flag text gives 0 instead of throwing.
                iChecked = Convert.ToInt16(iValid);
            }
            catch
            {
                iChecked = 0;
            }
        }
        #endregion

        #region HelperMethod
        /// <summary>
        /// Returns a DateTime, or DBNull when parsing fails, so the result can be used directly as
        /// a parameter value.
        /// </summary>
        private object GetDateTime(string dateStr)
        {
            try
            {
                return DateTime.Parse(dateStr);
            }
            catch
            {
                return DBNull.Value;
            }
        }

        /// <summary>
        /// Returns 0 for blank, null or unparseable text, e.g. "12.5" gives 12.5 and "abc" gives 0.
        /// </summary>
        private decimal GetNumber(string numberStr)
        {
            try
            {
                return decimal.Parse(numberStr);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Produces a quoted yyyy-MM-dd SQL literal, or the bare word null when parsing fails.
        /// </summary>
        private string GetDBDateTimeStr(string dateStr)
        {
            try
            {
                return "'" + DateTime.Parse(dateStr).ToString("yyyy-MM-dd") + "'";
            }
            catch
            {
                return "null";
            }
        }

        // convert an excel day count to a db date literal, eg. 38984 -> '2006-09-24'
        private static string ConvertExcelDateToDBStr(string excelDate)
        {
            try
            {
                // A plain integer string parses as a number of days; the day count is then added
                // to december31st1899.
                TimeSpan span = TimeSpan.Parse(excelDate);
                DateTime date = december31st1899 + span;
                // Serials from 60 upward are pulled back one day: 59 stays on the last day of
                // February, 60 becomes that same day, and 61 becomes march1st1900.
                if (date >= march1st1900)
                {
                    date -= after1stMarchAdjustment;
                }
                return "'" + date.ToString("yyyy-MM-dd") + "'";
            }
            catch
            {
                return "null";
            }
        }

        /// <summary>
        /// Re-renders a parsed number as text for SQL, or gives the word null when parsing fails.
        /// </summary>
        private string GetDBNumberStr(string numberStr)
        {
            try
            {
                return double.Parse(numberStr).ToString();
            }
            catch
            {
                return "null";
            }
        }

        /// <summary>
        /// Normalises a date string to yyyy-MM-dd, giving an empty string when it cannot be parsed.
        /// </summary>
        private string FormatDateTime(string dateStr)
        {
            try
            {
                return DateTime.Parse(dateStr).ToString("yyyy-MM-dd");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Normalises a number string via double, giving an empty string when it cannot be parsed.
        /// </summary>
        private string FormatNumber(string numberStr)
        {
            try
            {
                return double.Parse(numberStr).ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Merges the range into one bordered, shaded (colour index 35), 9-point locked field with
        /// the given text.
        /// </summary>
        private void MakeSelectOnlyRange(Microsoft.Office.Interop.Excel.Range rng, string title)
        {
            rng.Merge(Missing.Value);
            rng.BorderAround(Type.Missing, Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin, Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexAutomatic, Type.Missing);
            rng.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;
            rng.Interior.ColorIndex = 35;
            rng.Font.Size = 9;
            rng.Value2 = title;
            rng.Locked = true;
        }

        /// <summary>
        /// Like the read-only field but without a fill colour or font size change.
        /// </summary>
        private void MakeReadOnlyHeaderRange(Microsoft.Office.Interop.Excel.Range rng, string title)
        {
            rng.Merge(Missing.Value);
            rng.BorderAround(Type.Missing, Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin, Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexAutomatic, Type.Missing);
            rng.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;
            rng.Value2 = title;
            rng.Locked = true;
        }


        /// <summary>
        /// Same as the select-only field but with colour index 36, so the two kinds look different.
        /// </summary>
        private void MakeReadOnlyRange(Microsoft.Office.Interop.Excel.Range rng, string title)
        {
            rng.Merge(Missing.Value);
            rng.BorderAround(Type.Missing, Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin, Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexAutomatic, Type.Missing);
            rng.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;
            rng.Interior.ColorIndex = 36;
            rng.Font.Size = 9;
            rng.Value2 = title;
            rng.Locked = true;
        }

        /// <summary>
        /// The only formatting helper that unlocks its cells, so they stay editable once the sheet
        /// is protected; the text wraps and sits at the top.
        /// </summary>
        private void MakeWriteableRange(Microsoft.Office.Interop.Excel.Range rng, string title)
        {
            rng.Merge(Missing.Value);
            rng.BorderAround(Type.Missing, Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin, Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexAutomatic, Type.Missing);
            rng.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignTop;
            rng.Font.Size = 9;
            rng.Value2 = title;
            rng.Locked = false;
            rng.WrapText = true;
        }

        /// <summary>
        /// Adds a link to an external address with the given display text, in red 9-point Arial.
        /// </summary>
        private void MakeHyperlinkRange(Microsoft.Office.Interop.Excel.Range rng, Microsoft.Office.Interop.Excel.Worksheet ws,string url, string text)
        {
            ws.Hyperlinks.Add(rng, url, Missing.Value, text, text);
            rng.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;
            rng.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignLeft;
            rng.Font.ColorIndex = 3;
            rng.Font.Size = 9;
            rng.Font.Name = "Arial";

        }

        /// <summary>
        /// Links to a cell in another sheet through the sub-address Sheet!Cell and sets the formula
        /// so the field shows that cell's value.
        /// </summary>
        private void MakeSheetHyperlinkRange(Microsoft.Office.Interop.Excel.Range rng, Microsoft.Office.Interop.Excel.Worksheet ws, string sheetName, string position, string text)
        {
            rng.Merge(Missing.Value);
            ws.Hyperlinks.Add(rng, "", sheetName + "!" + position, text, text);
            rng.Formula = "=" + sheetName + "!" + position;
            rng.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;
            rng.Font.ColorIndex = 3;
            rng.Font.Size = 9;
            rng.Font.Name = "Arial";
        }

        private void AddDateValidateNotMon(Microsoft.Office.Interop.Excel.Range rng)
        {
            // Any earlier rule is removed first so that Add does not clash with existing
            // validation.
            rng.Validation.Delete();
            // Accepts only dates on or after the given threshold, with a stop alert for anything
            // else.
            rng.Validation.Add(Microsoft.Office.Interop.Excel.XlDVType.xlValidateDate,
                Microsoft.Office.Interop.Excel.XlDVAlertStyle.xlValidAlertStop,
                Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlGreaterEqual, "2006-1-1", Missing.Value);
            rng.Validation.IgnoreBlank = true;
        }

        private void AddNumberValidate(Microsoft.Office.Interop.Excel.Range rng)
        {
            rng.Validation.Delete();
            // Accepts decimals of zero or more, with a stop alert.
            rng.Validation.Add(Microsoft.Office.Interop.Excel.XlDVType.xlValidateDecimal,
                Microsoft.Office.Interop.Excel.XlDVAlertStyle.xlValidAlertStop,
                Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlGreaterEqual, "0", Missing.Value);
            rng.Validation.IgnoreBlank = true;
        }

        /// <summary>
        /// Turns the range into an in-cell dropdown fed by the workbook name, e.g.
        /// "=PromotionType"; values outside the list are refused, blanks allowed.
        /// </summary>
        private void AddListValidate(Microsoft.Office.Interop.Excel.Range rng, string listName)
        {
            rng.Validation.Delete();
            rng.Validation.Add(Microsoft.Office.Interop.Excel.XlDVType.xlValidateList,
                Microsoft.Office.Interop.Excel.XlDVAlertStyle.xlValidAlertStop,
                Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlBetween, "=" + listName, Missing.Value);
            rng.Validation.IgnoreBlank = true;
            rng.Validation.InCellDropdown = true;
        }

        /// <summary>
        /// Builds the range from one column and two row numbers, e.g. "C", 10, 13 gives C10:C13, on
        /// the named sheet.
        /// </summary>
        private void AddListValidate(Microsoft.Office.Interop.Excel.Workbook wb, string worksheetName, int startRow, int endRow, string column, string listName)
        {
            Microsoft.Office.Interop.Excel.Worksheet ws = (Microsoft.Office.Interop.Excel.Worksheet)wb.Worksheets[worksheetName];
            Microsoft.Office.Interop.Excel.Range rng = ws.get_Range(column + startRow, column + endRow);
            AddListValidate(rng, listName);
        }

        private string GetConfigPath()
        {
            // An empty setting falls back to the Windows temp folder; a missing key makes Trim
            // throw.
            string store = ConfigurationSettings.AppSettings["TemplateConfigPath"].Trim(); //工作目录
            if (store == "")
            {            
                store = "C:\\Windows\\Temp\\";
            }
            else
            { 
                // Guarantees a trailing backslash so that file names can be appended directly.
                if (!store.EndsWith("\\"))
                {
                    store = store + "\\";
                }
            }

            return store;
        }
        #endregion
    }
}
