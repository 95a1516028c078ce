/*
 * Serves the contract and insurance-sheet screens through JSON-over-GET web methods. These methods
 * read lookup lists, fetch one contract with its items and product properties, and save edited
 * contracts. Each method builds a small XML document from its parameters and passes it with a
 * query code to ExecuteQuery or ExecuteStoredProc. On a non-success result it hands that result to
 * SendResult and stops; otherwise it reshapes the returned tables into named DataTables and sends
 * them with SendData, while validation errors and caught exceptions go out through SendError.
 * Saving runs Contract_Validate first, then the header query, whose returned contract number is
 * stamped on each item before the detail query.
 */
using System;
using System.Data;
using System.Linq;
using System.Security;
using System.Xml.Linq;
using System.Web;
using System.Web.Services;
using System.Collections.Generic;

using Shared.Library;
using Infinity.Shared.C.Globals;
using Infinity.SM.C.Admin;
using Newtonsoft.Json;

using DevExpress.Utils.Extensions;
using DevExpress.XtraReports.UI;

namespace inPICountService
{
	public partial class get_inPICount : System.Web.Services.WebService
	{
		#region Contract, Sheet
		/// <summary>
		/// Looks up one customer by number through query IS_160 and replies with a table named
		/// isCustomer holding all the columns the query returned. The number is escaped before it
		/// goes into the XML filter, so characters such as &lt; or &amp; arrive as entities instead
		/// of breaking the document.
		/// </summary>
		[WebMethod(EnableSession = true)]
		[System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Json, UseHttpGet = true)]
		public void ContractSheet_GetRelatedCustomer(string token, string CustID)
		{
			try
			{
				var outData = new DataSet();

				// check parameters
				if (CustID.Trim() == "") 
				{
					// A blank or whitespace-only number is rejected before any query runs.
					// int.MaxValue is the code this class uses for validation and exception
					// errors, while a failed login uses 101.
					SendError(int.MaxValue, "Даатгуулагчийн дугаарыг оруулна уу.");
					return;
				}

				// get data
				// get customer
				var xmlIn = "<NewDataSet><BusinessObject><FieldName>CustID</FieldName><Value>" + SecurityElement.Escape(CustID) + "</Value></BusinessObject></NewDataSet>";
				CResult result = ExecuteQuery(token, "IS_160", "SM", xmlIn, "");
				if (result.retType != EReturnType.Success)
				{
					SendResult(result);
					return;
				}
				// DefaultView.ToTable copies the first result table into a new table with the
				// reply name, so it can be added to outData; a DataTable that already belongs to
				// one DataSet cannot be added to another.
				var drData = (result.retData as DataSet).Tables[0].DefaultView.ToTable("isCustomer");
				// send data to website
				outData.Tables.Add(drData);
				SendData(outData);
			}
			catch (Exception ex)
			{
				SendError(int.MaxValue, ex.Message);
			}
		}

		/// <summary>
		/// Works like the customer lookup, but for a vehicle number through query IS_161, replying
		/// with a table named isVehicle.
		/// </summary>
		[WebMethod(EnableSession = true)]
		[System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Json, UseHttpGet = true)]
		public void ContractSheet_GetRelatedVehicle(string token, string VehicleID)
		{
			try
			{
				var outData = new DataSet();

				// check parameters
				if(VehicleID.Trim() == "")
				{
					SendError(int.MaxValue, "Тээврийн хэрэгслийн дугаарыг оруулна уу.");
					return;
				}

				// get data
                // get vehicle
                var xmlIn = "<NewDataSet><BusinessObject><FieldName>VehicleID</FieldName><Value>" + SecurityElement.Escape(VehicleID) + "</Value></BusinessObject></NewDataSet>";
                CResult result = ExecuteQuery(token, "IS_161", "SM", xmlIn, "");
				if (result.retType != EReturnType.Success)
				{
					SendResult(result);
					return;
				}
				var drData = (result.retData as DataSet).Tables[0].DefaultView.ToTable("isVehicle");
				// send data to website
				outData.Tables.Add(drData);
				SendData(outData);
			}
			catch (Exception ex)
			{
				SendError(int.MaxValue, ex.Message);
			}
		}

		/// <summary>
		/// Gathers every lookup list the contract or sheet screen needs into one DataSet and sends
		/// it in a single reply. ScreenID reaches only the employee and agent queries, so only
		/// those two lists can differ between screens. Any failing step sends its result and
		/// abandons the whole reply. The login check comes first because the logged-in user's
		/// employee code selects the branches, the employee details and the allowed contract
		/// statuses.
		/// </summary>
		private void ContractSheet_Initialize(string token, string ScreenID)
		{
			try
			{
				CGlobalsERP _globals;
				if(CheckLogin(token, out _globals))
				{
					var outData = new DataSet();

					// получим данных
                    // Валютын төрөл
                    var result = ExecuteQuery(token, "CM_002", "SM", "<NewDataSet/>", "");
                    if(result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
                    // Each ToTable call keeps only the listed columns, with false meaning
                    // duplicate rows are kept, and gives the table the name the page reads it by.
                    var dt = (result.retData as DataSet).Tables[0].DefaultView.ToTable("Currency", false, "CurrencyID");
                    outData.Tables.Add(dt);

                    // Салбарын мэдээлэл
                    result = ExecuteQuery(token, "SM_049", "SM", "<NewDataSet/>", "");
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					dt = (result.retData as DataSet).Tables[0].DefaultView.ToTable("Site", false, "SiteID", "Name");
					outData.Tables.Add(dt);

					// Бүтээгдэхүүн
					result = ExecuteQuery(token, "IS_020", "SM", "<NewDataSet/>", "");
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					dt = (result.retData as DataSet).Tables[0].DefaultView.ToTable("Product", false, "ProductID", "ProductName", "NumberingType");
					outData.Tables.Add(dt);

					// Ажилтны мэдээлэл
					result = ExecuteQuery(token, "HR_001", "SM", "<NewDataSet/>", ScreenID);
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					dt = (result.retData as DataSet).Tables[0].DefaultView.ToTable("Emp", false, "EmpCode", "EmpName");
					outData.Tables.Add(dt);
					
					// Төлөөлөгч, зуучлагич
					result = ExecuteQuery(token, "IS_009", "SM", "<NewDataSet/>", ScreenID);
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					dt = (result.retData as DataSet).Tables[0].DefaultView.ToTable("Agent", false, "AgentID", "AgentFName");
					outData.Tables.Add(dt);

					// ГЗД-ын үнэлгээ
					result = ExecuteQuery(token, "uspis_SEL_isGZDType", "SM", "<NewDataSet/>", "");
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					// type
					dt = (result.retData as DataSet).Tables[0].DefaultView.ToTable("isGZDType", false, "CountryType", "Period", 
						"Individual1", "Family1", "Individual2", "Family2",
						"Student", "Limit");
					// This query returns two tables: the first, trimmed to the listed columns, is
					// sent as isGZDType, and the second supplies the GZInsurance setup value as
					// isSetup.
					outData.Tables.Add(dt);
					// setup
					dt = (result.retData as DataSet).Tables[1].DefaultView.ToTable("isSetup", false, "GZInsurance");
					outData.Tables.Add(dt);

					// Ажилтны харьяалагдах салбарууд
					result = ExecuteQuery(token, "IS_173", "SM", "<NewDataSet><BusinessObject><EmpCode>"
						+ _globals.LoggedSysuser.EmpCode + "</EmpCode></BusinessObject></NewDataSet>", "");
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					dt = (result.retData as DataSet).Tables[0].DefaultView.ToTable("ContractSite", false, "SiteID", "SiteName");
					outData.Tables.Add(dt);

					// Ажилтны ажилтны дэвтрийн мэдээлэл
					result = ExecuteQuery(token, "HR_103", "SM", "<NewDataSet><BusinessObject><EmpCode>"
						+ _globals.LoggedSysuser.EmpCode + "</EmpCode></BusinessObject></NewDataSet>", "");
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					dt = (result.retData as DataSet).Tables[0].DefaultView.ToTable("EmpCodeDtl", false, "RegistryNumber");
					outData.Tables.Add(dt);

					// Тусгай мөчлөг дагаж дурын төлөв солих програмын төлөвүүд
					result = ExecuteQuery(token, "IS_149", "SM", "<NewDataSet/>", "");
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					// Builds a DataTable filter of the form ConstKey IN (...) from the logged-in
					// employee's permission row. It starts with an empty-string key so the list
					// stays valid when no flag is set. For example, if only IsH and IsC hold S,
					// the result is ConstKey IN ('','H','C').
					string ContractStatus = "ConstKey IN (''";
					// Only the first matching row is read. If the employee has no row, no key is
					// added and the filter matches only an empty ConstKey.
					var drSrc = (result.retData as DataSet).Tables[0].Select("EmpCode = '" + _globals.LoggedSysuser.EmpCode + "'");
					if(drSrc.Length > 0) 
					{
						if (drSrc[0]["IsH"].ToString() == "S") ContractStatus += ",'H'";
						if (drSrc[0]["IsR"].ToString() == "S") ContractStatus += ",'R'";
						if (drSrc[0]["IsA"].ToString() == "S") ContractStatus += ",'A'";
						if (drSrc[0]["IsB"].ToString() == "S") ContractStatus += ",'B'";
						if (drSrc[0]["IsK"].ToString() == "S") ContractStatus += ",'K'";
						if (drSrc[0]["IsL"].ToString() == "S") ContractStatus += ",'L'";
						if (drSrc[0]["IsF"].ToString() == "S") ContractStatus += ",'F'";
						if (drSrc[0]["IsE"].ToString() == "S") ContractStatus += ",'E'";
						if (drSrc[0]["IsM"].ToString() == "S") ContractStatus += ",'M'";
						if (drSrc[0]["IsN"].ToString() == "S") ContractStatus += ",'N'";
						if (drSrc[0]["IsJ"].ToString() == "S") ContractStatus += ",'J'";
						if (drSrc[0]["IsO"].ToString() == "S") ContractStatus += ",'O'";
						if (drSrc[0]["IsP"].ToString() == "S") ContractStatus += ",'P'";
						if (drSrc[0]["IsQ"].ToString() == "S") ContractStatus += ",'Q'";
						if (drSrc[0]["IsW"].ToString() == "S") ContractStatus += ",'W'";
						if (drSrc[0]["IsT"].ToString() == "S") ContractStatus += ",'T'";
						if (drSrc[0]["IsV"].ToString() == "S") ContractStatus += ",'V'";
						if (drSrc[0]["IsD"].ToString() == "S") ContractStatus += ",'D'";
						if (drSrc[0]["IsC"].ToString() == "S") ContractStatus += ",'C'";
						if (drSrc[0]["IsG"].ToString() == "S") ContractStatus += ",'G'";
						if (drSrc[0]["IsS"].ToString() == "S") ContractStatus += ",'S'";
						if (drSrc[0]["IsX"].ToString() == "S") ContractStatus += ",'X'";
						if (drSrc[0]["IsY"].ToString() == "S") ContractStatus += ",'Y'";
						if (drSrc[0]["IsZ"].ToString() == "S") ContractStatus += ",'Z'";
						if (drSrc[0]["IsF1"].ToString() == "S") ContractStatus += ",'F1'";
						if (drSrc[0]["IsF2"].ToString() == "S") ContractStatus += ",'F2'";
						if (drSrc[0]["IsI"].ToString() == "S") ContractStatus += ",'I'";
					}
					ContractStatus += ")";

					// Гэрээний төлөвийн тохиргоо
					result = GetSystemConstants(token, "isContract_Status");
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					// Here GetSystemConstants yields a DataTable rather than a DataSet. Clone
					// copies its columns and table name but no rows, so the filtered copy is sent
					// under the constants table's own name.
					var dtSrc = result.retData as DataTable;
					dt = dtSrc.Clone();

					drSrc = dtSrc.Select(ContractStatus);
					// With no allowed status the empty clone is still added, so the page always
					// receives the table.
					if(drSrc.Length > 0)
						drSrc.CopyToDataTable(dt, LoadOption.OverwriteChanges);
					outData.Tables.Add(dt);
					
					// ГЭРЭЭНД холбогдох төлөвүүд
					dt = dtSrc.Clone();
					// A second clone of the same constants holds only the H, C and V statuses. It
					// must be renamed because a DataSet cannot hold two tables with the same name.
					dt.TableName = "isContractSheet_Status";
					drSrc = dtSrc.Select("ConstKey IN ('H','C','V')");
					if (drSrc.Length > 0)
						drSrc.CopyToDataTable(dt, LoadOption.OverwriteChanges);
					outData.Tables.Add(dt);
					
					// Гэрээний төрөл
					result = GetSystemConstants(token, "isContract_Type");
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					// The constant tables below are added directly, under whatever name the
					// returned table carries.
					outData.Tables.Add(result.retData as DataTable);

					// Гэрээний төлбөр
					result = GetSystemConstants(token, "isContract_PaymentType");
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					outData.Tables.Add(result.retData as DataTable);

					// Гэрээний даатгалын төрөл
					result = GetSystemConstants(token, "isContract_InsType");
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					outData.Tables.Add(result.retData as DataTable);
					
					// GZD үйл ажиллагаа
					result = GetSystemConstants(token, "isGZDType_CountryType");
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					outData.Tables.Add(result.retData as DataTable);

					// төлөөлөгч, зуучлагч төрөл
					result = GetSystemConstants(token, "arCustomer_AgentType");
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					outData.Tables.Add(result.retData as DataTable);

					// харилцагчийн төрөл
					result = GetSystemConstants(token, "isCustomer_CountryType");
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					outData.Tables.Add(result.retData as DataTable);
					
					// хүйс
					result = GetSystemConstants(token, "hrEmp_Gender");
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					outData.Tables.Add(result.retData as DataTable);

					// send data to website
					SendData(outData);
				}
				else
					SendError(101, "Дахин нэвтэрнэ үү.");
			}
			catch (Exception ex)
			{
				SendError(int.MaxValue, ex.Message);
			}
		}

		/// <summary>
		/// Fetches the property columns for one product through IS_021, with ShowType as a second
		/// filter value: contract callers pass C and sheet callers pass S. On failure it sends the
		/// result itself and returns null, so callers only need to stop when they see null.
		/// </summary>
		private DataTable GetProductProperty(string token, object ProductID, string ShowType)
		{
			// Бүтээгдэхүүний шинжүүд
			var result = ExecuteQuery(token, "IS_021", "SM", "<NewDataSet><Product><ProductID>" + SecurityElement.Escape(Convert.ToString(ProductID))
				+ "</ProductID><ShowType>" + SecurityElement.Escape(ShowType) + "</ShowType></Product></NewDataSet>", "");
			if (result.retType != EReturnType.Success)
			{
				SendResult(result);
				return null;
			}
			// send data to website
			return (result.retData as DataSet).Tables[0].DefaultView.ToTable("ProductProperty");
		}
		
		/// <summary>
		/// Confirms the agent exists by running IS_009 filtered on AgentID. When false comes back,
		/// the failed query or the unregistered agent has already been reported, so the caller just
		/// returns.
		/// </summary>
		private bool CheckAgentExists(string token, string AgentID)
		{
			var result = ExecuteQuery(token, "IS_009", "SM", "<NewDataSet><BusinessObject><FieldName>AgentID</FieldName><Value>"
				+ SecurityElement.Escape(AgentID) + "</Value></BusinessObject></NewDataSet>", "");
			if (result.retType != EReturnType.Success)
			{
				SendResult(result);
				return false;
			}

			var dt = (result.retData as DataSet).Tables[0];
			if (dt == null || dt.Rows.Count == 0)
			{
				SendError(int.MaxValue, "Төлөөлөгч / зуучлагч бүртгэлгүй байна!");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Same pattern for the customer, using uspar_GET_ContractCustomer; the message echoes the
		/// customer number between angle brackets.
		/// </summary>
		private bool CheckCustExists(string token, string CustID)
		{
			var result = ExecuteQuery(token, "uspar_GET_ContractCustomer", "SM", "<NewDataSet><BusinessObject><FieldName>CustID</FieldName><Value>"
				+ SecurityElement.Escape(CustID) + "</Value></BusinessObject></NewDataSet>", "");
			if (result.retType != EReturnType.Success)
			{
				SendResult(result);
				return false;
			}

			var dt = (result.retData as DataSet).Tables[0];
			if (dt == null || dt.Rows.Count == 0)
			{
				SendError(int.MaxValue, "< " + CustID + " > дугаартай харилцагч бүртгэлгүй байна");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Decides whether sheet numbers must be typed in, using the numbering type of the first
		/// item's product; all items are judged by that one product. An empty item list passes. If
		/// the product has a row and NumberingType is not equal to the string 1, any item with an
		/// empty SheetNo fails. NumberingType 1, or no product row, lets empty numbers through.
		/// </summary>
		private bool CheckAutoSheetNo(string token, IEnumerable<XElement> items)
		{
			var item = items.FirstOrDefault();
			if (item != null)
			{
				var result = ExecuteStoredProc(token, "uspis_BRWS_isProductNumberingType1", "SM", "<NewDataSet><BusinessObject><ProductID>"
					+ SecurityElement.Escape(item.Element("ProductID").Value) + "</ProductID></BusinessObject></NewDataSet>", "");
				if (result.retType != EReturnType.Success)
				{
					SendResult(result);
					return false;
				}

				var dt = (result.retData as DataSet).Tables[0];
				if (dt.Rows.Count > 0 && !dt.Rows[0]["NumberingType"].Equals("1") && items.Count(e => e.Element("SheetNo").Value == "") > 0)
				{
					SendError(int.MaxValue, "Баталгааны дугаар оруулаагүй байна.");
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Contract screen entry; passes its screen code to the shared initializer.
		/// </summary>
		[WebMethod(EnableSession = true)]
		[System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Json, UseHttpGet = true)]
		public void Contract_Initialize(string token)
		{
			ContractSheet_Initialize(token, "IS00013");
		}
		
		/// <summary>
		/// Replies with the product's properties in the C view; a null table means
		/// GetProductProperty already sent the error.
		/// </summary>
		[WebMethod(EnableSession = true)]
		[System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Json, UseHttpGet = true)]
		public void Contract_GetProductProperty(string token, string ProductID)
		{
			try
			{
				var outData = new DataSet();

				// check parameters
				if (ProductID.Trim() == "")
				{
					SendError(int.MaxValue, "Бүтээгдэхүүн оруулна уу.");
					return;
				}

				// get data
				var dt = GetProductProperty(token, ProductID, "C");
				if (dt == null) return;

				// send data to website
				outData.Tables.Add(dt);
				SendData(outData);
			}
			catch (Exception ex)
			{
				SendError(int.MaxValue, ex.Message);
			}
		}

		/// <summary>
		/// Returns one contract for editing, or a blank template when no number is given. From
		/// IS_019 the first table is the header and the sixth the co-managers. IS_024 supplies the
		/// items, and when at least one item exists the first item's product properties are added
		/// too.
		/// </summary>
		[WebMethod(EnableSession = true)]
		[System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Json, UseHttpGet = true)]
		public void Contract_GetContract(string token, string ContractNo)
		{
			try
			{
				var outData = new DataSet();

				// check new
				bool isNew = string.IsNullOrEmpty(ContractNo);
				// An empty or null number marks a new contract. The query then runs with a fixed
				// literal in place of the number, and the not-found and editable checks below are
				// skipped.
				if (isNew) ContractNo = "^_^";

				// contract master
				var result = ExecuteQuery(token, "IS_019", "SM", "<NewDataSet><isContract><ContractNo>" + SecurityElement.Escape(ContractNo)
					+ "</ContractNo></isContract></NewDataSet>", "");
				if(result.retType != EReturnType.Success)
				{
					SendResult(result);
					return;
				}
				var dt = (result.retData as DataSet).Tables[0].DefaultView.ToTable("isContract");
                if (!isNew)
                {
                    if (dt.Rows.Count == 0)
                    {
                        SendError(int.MaxValue, "< " + ContractNo + " > дугаартай гэрээ олдсонгүй.");
                        return;
                    }
                    // Only a header whose isContract column equals Y can be edited here; any other
                    // value is refused as not editable.
                    if (!dt.Rows[0]["isContract"].Equals("Y"))
                    {
                        SendError(int.MaxValue, "Баталгаа тул засах боломжгүй.");
                        return;
                    }
                }
                outData.Tables.Add(dt);

				// contract co-manager
				dt = (result.retData as DataSet).Tables[5].DefaultView.ToTable("isContractCoManager");
				outData.Tables.Add(dt);

				// contract details
				result = ExecuteQuery(token, "IS_024", "SM", "<NewDataSet><isContract><ContractNo>" + SecurityElement.Escape(ContractNo) + "</ContractNo><ProductID>"
					+ (isNew ? "" : SecurityElement.Escape(Convert.ToString(outData.Tables["isContract"].Rows[0]["ProductID"]))) + "</ProductID></isContract></NewDataSet>", "");
				// The details query received the header's ProductID read back from outData, or an
				// empty value for a new contract.
				if (result.retType != EReturnType.Success)
				{
					SendResult(result);
					return;
				}
				// items
				dt = (result.retData as DataSet).Tables[0].DefaultView.ToTable("isContractItem");
				outData.Tables.Add(dt);
				// products
				if(dt.Rows.Count > 0)
				{
					// Properties depend only on the first item's product. Reassigning dt does not
					// remove the items table, which is already in outData.
					dt = GetProductProperty(token, dt.Rows[0]["ProductID"], "C");
					if (dt == null) return;
					outData.Tables.Add(dt);
				}

				// For a new contract every table in outData, including the property table if
				// present, gets one row with default values appended, giving the page an empty
				// record to fill in.
				if (isNew)
				{
					foreach (DataTable tab in outData.Tables)
						tab.Rows.Add();
				}
				SendData(outData);
			}
			catch (Exception ex)
			{
				SendError(int.MaxValue, ex.Message);
			}
		}

		/// <summary>
		/// Saves a contract posted as JSON. After validation the header gets the user name and
		/// blanked address fields, and empty elements are stripped. The header is then saved with
		/// IS_023, whose first returned cell is taken as the contract number. That number is
		/// written onto each item before the whole document is sent again with IS_022.
		/// </summary>
		[WebMethod(EnableSession = true)]
		[System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Json, UseHttpGet = true)]
		public void Contract_ModifyContract(string token, string json)
		{
			try
			{
				// DeserializeXNode puts the JSON properties under a NewDataSet root. A JSON array
				// becomes repeated elements of the same name, which is why items and co-managers
				// are read with Elements.
				var data = JsonConvert.DeserializeXNode(json, "NewDataSet");

				var xContract = data.Root.Element("isContract");
				// Elements is a deferred LINQ to XML query, so each later enumeration sees the
				// document as it is at that moment, including removals and values set after this
				// line.
				var xContractItems = data.Root.Elements("isContractItem");
				var xContractCoManager = data.Root.Elements("isContractCoManager");

				CGlobalsERP _globals;
				if (CheckLogin(token, out _globals))
				{
					// validate
					if (!Contract_Validate(_globals, token, xContract, xContractItems, xContractCoManager)) return;

					// master
					xContract.Element("LastUserName").Value = _globals.LoggedSysuser.UserName;
					xContract.Element("IPAddress").Value = "";
					xContract.Element("MACAddress").Value = "";

					// if empty don't submit
					data.Descendants().Where(e => e.IsEmpty).Remove();

					// Descendants with no content were removed just before this call, so only
					// fields that carry content reach IS_023.
					var result = ExecuteQuery(token, "IS_023", "SM", data.ToString(), "");
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}
					// result2 keeps the header result because result is reused for the detail
					// call. Its first table is what the page receives on success.
					var result2 = result;
					string ContractNo = (result2.retData as DataSet).Tables[0].Rows[0][0].ToString();

					// xml
					data.Root.Add(XElement.Parse("<BusinessObject><UserName>" + _globals.LoggedSysuser.UserName + "</UserName>" +
						"<IPAddress /><MacAddress /></BusinessObject>"));
					// details
					xContractItems.ForEach(item =>
					{
						// SetElementValue adds ContractNo to an item that lacks it, or replaces
						// the value, so every item refers to the saved header.
						item.SetElementValue("ContractNo", ContractNo);
					});
					// The detail query gets the whole document again: the header, the items now
					// carrying the contract number, the co-managers and the appended
					// BusinessObject with the user name.
					result = ExecuteQuery(token, "IS_022", "SM", data.ToString(), "");
					if (result.retType != EReturnType.Success)
					{
						SendResult(result);
						return;
					}

					// send data to website
					SendData((result2.retData as DataSet).Tables[0]);
				}
				else
				{
					SendError(101, "Дахин нэвтэрнэ үү.");
					return;
				}
			}
			catch (Exception ex)
			{
				SendError(int.MaxValue, ex.Message);
			}
		}

		/// <summary>
		/// Runs the save checks in order and stops at the first failure, which it reports itself
		/// before returning false. An exception is reported with its message and also yields false.
		/// Besides checking, it writes PerPost into the header from GL_026 when that query returns
		/// a row, so the saved document carries it.
		/// </summary>
		private bool Contract_Validate(CGlobalsERP _globals, string token, XElement xContract, IEnumerable<XElement> xContractItems, IEnumerable<XElement> xContractCoManager)
		{
			try
			{
				DataSet ds = null;
				DataTable dtSrc = null;

				// check customer
				if (!CheckCustExists(token, xContract.Element("CustID").Value)) return false;

				// check agent
				if (!CheckAgentExists(token, xContract.Element("AgentID").Value)) return false;

				// хамтран даатгагчийн нийт хувь 100% байх ёстой
				if(xContractCoManager.Sum(e => e.Element("RowStatus").Value == "D" ? 0m : e.Element("Percentage").Value.ToDecimal()) != 100m)
				{
					// Co-manager percentages are summed, skipping rows marked D, and the total
					// must be exactly 100. For example, 60 and 40 pass, as do 60, 40 and a deleted
					// 10, while 60 and 30 fail. With no co-manager rows the sum is 0, so the check
					// fails.
					SendError(int.MaxValue, "Хамтран даатгагчийн нийт хувь нь 100% байх ёстой.");
					return false;
				}
				
				// check item
				if (xContract.Element("RowStatus").Value == "I" && xContractItems.Count(e => e.Element("RowStatus").Value != "D") == 0)
				{
					SendError(int.MaxValue, "Зүйлийн мэдээлэл оруулаагүй байна .");
					return false;
				}

				// Улсын жинхэнэ хувь хүний өдрийн дундаж цалингийн код
				var xmlIn = "<NewDataSet><BusinessObject><FieldName>CpnyID</FieldName><Value><![CDATA[" + _globals.CompanyID + "]]></Value></BusinessObject></NewDataSet>";
				// If this query fails or returns no row, PerPost keeps the value that was posted
				// and validation continues.
				var result = ExecuteQuery(token, "GL_026", "GL", xmlIn, "");
				if (result.retType == EReturnType.Success && (ds = result.retData as DataSet) != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0) 
					xContract.Element("PerPost").Value = ds.Tables[0].Rows[0]["PerPost"].ToStr();

				// check item
				var items = xContractItems.Where(e => new string[] { "I", "U" }.Contains(e.Element("RowStatus").Value));
				// Only inserted (I) or updated (U) items are checked; rows with any other status
				// skip every item rule below.
				if (items.Any())
				{
					// бүтээгдэхүүн
					if (items.Count(e => e.Element("ProductID").Value == "") > 0)
					{
						SendError(int.MaxValue, "Бүтээгдэхүүн оруулаагүй байна .");
						return false;
					}

					// огноо
					if (items.Count(e => e.Element("BeginDate").Value == "" || e.Element("EndDate").Value == "") > 0)
					{
						SendError(int.MaxValue, "Гэрээний эхлэх, дуусах огноо бүртгэлгүй байна!");
						return false;
					};
					// A BeginDate after EndDate fails, and equal dates pass. DateTime.Parse uses
					// the server's current culture, and an unparseable date throws and is reported
					// by the catch below.
					if (items.Count(e => DateTime.Parse(e.Element("BeginDate").Value) > DateTime.Parse(e.Element("EndDate").Value)) > 0)
					{
						SendError(int.MaxValue, "Гэрээний эхлэх огноо нь дуусах огнооноос их байж болохгүй.");
						return false;
					};

					// баталгааны огноо
					if (items.Count(e => e.Element("SheetDate").Value == "") > 0)
					{
						SendError(int.MaxValue, "Баталгааны огноо бүртгэлгүй байна!");
						return false;
					};

					// auto sheetno
					if (!CheckAutoSheetNo(token, items)) return false;
					
					// хураамж
					if (items.Count(e => e.Element("PremiumAmt").Value == "") > 0)
					{
						SendError(int.MaxValue, "Зүйлийн нийт хураамж оруулах шаардлагатай.");
						return false;
					}

					// үнэлгээ
					if (items.Count(e => e.Element("ActualAmt").Value == "") > 0)
					{
						SendError(int.MaxValue, "Зүйлийн үнэлгээг оруулах шаардлагатай.");
						return false;
					}

					// хураамж > үнэлгээ
					if (items.Count(e => decimal.Parse(e.Element("PremiumAmt").Value) >= decimal.Parse(e.Element("ActualAmt").Value)) > 0)
					{
						// Rejects a premium equal to or above the valuation: premium 500 with
						// valuation 500 fails, while 499 passes. A non-numeric amount makes
						// decimal.Parse throw, which the catch reports.
						SendError(int.MaxValue, "Зүйлийн нийт хураамж нь үнэлгээнээс их байж болохгүй.");
						return false;
					}

					//  бүтээгдэхүүний шинжүүд
					dtSrc = GetProductProperty(token, items.First().Element("ProductID").Value, "C");
					// Required properties come from the first checked item's product only. Each
					// property with isRequired Y maps to an item element named n plus its
					// PropertyID, so PropertyID 12 is read from n12. An empty value in any checked
					// item fails with that property's column caption.
					if (dtSrc == null) return false;
					var drProp = dtSrc.Select("isRequired = 'Y'");
					foreach (var dr in drProp)
					{
						if (items.Count(e => e.Element("n" + dr["PropertyID"]).Value == "") > 0)
						{
							SendError(int.MaxValue, dr["ColumnCaption"] + " баганад мэдээлэл оруулна уу!");
							return false;
						}
					}
				}
				
				return true;
			}
			catch (Exception ex)
			{
				SendError(int.MaxValue, ex.Message);
			}
			// Reached only after the catch has sent the exception message.
			return false;
		}
		#endregion
		
		#region Sheet
		/// <summary>
		/// Sheet screen entry; sends the same lookup reply as the contract screen, but with the
		/// sheet's screen code.
		/// </summary>
		[WebMethod(EnableSession = true)]
		[System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Json, UseHttpGet = true)]
		public void Sheet_Initialize(string token)
		{
			ContractSheet_Initialize(token, "IS00015");
		}
		
		/// <summary>
		/// Works like the contract version, but requests properties with show type S.
		/// </summary>
		[WebMethod(EnableSession = true)]
		[System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Json, UseHttpGet = true)]
		public void Sheet_GetProductProperty(string token, string ProductID)
		{
			try
			{
				var outData = new DataSet();

				// check parameters
				if (ProductID.Trim() == "")
				{
					SendError(int.MaxValue, "Бүтээгдэхүүн оруулна уу.");
					return;
				}
				
				// get data
				// Бүтээгдэхүүний шинжүүд
				var dt = GetProductProperty(token, ProductID, "S");
				if (dt == null) return;

				// send data to website
				outData.Tables.Add(dt);
				SendData(outData);
			}
			catch (Exception ex)
			{
				SendError(int.MaxValue, ex.Message);
			}
		}
		#endregion
	}
}
