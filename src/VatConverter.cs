/*
 * Compares the VAT setup stored on the Epson fiscal printer with the VAT rows in the local rt_vats
 * table, and reprograms the printer from those rows when asked. LoadRTVats reads VAT groups 1 to 9
 * into vatsRTTable. LoadRTDepVats reads departments 90 to 98 into vatsRTDepTable and
 * vatsRTDepSaleType, and it looks each department's group up in vatsRTTable, so it must run after
 * LoadRTVats has filled that table. LoadTCPOSVats fills the vatsTcpos* dictionaries from the
 * database. CheckVatMap runs these loads in order and compares the resulting static dictionaries,
 * which stay shared between calls. RebuilIVAs clears the printer's groups and departments and
 * writes them again with commands 4005 and 4002.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TCPOS.DbHelper;
using TCPOS.Debug;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.LocalDatabase;
using TCPOS.Translation;

namespace FiscalPrinterEpsonFP90III
{
    internal static class VatConverter
    {
        /// <summary>
        /// Command codes for reading the service record, setting the parse mode and setting the
        /// service record. The same prefixes begin the literal command strings built in
        /// GetTRService, SetTRParse and SetTRservice.
        /// </summary>
        public const string cmdTRReadService = "9202";
        public const string cmdTRparse = "2050";
        public const string cmdTRSetService = "9002";

        /// <summary>
        /// load the Vats in the rt (cmd 4205)
        /// all the ivas with vat group between 01 and 09
        /// </summary>
        public static void LoadRTVats(BLogic _BL)
        {
            // Slot 0 is never read from the device and stays zero, so the dictionary built from
            // this array always has keys 0 to 9 with key 0 mapped to zero.
            decimal[] values = new decimal[10];
            bool flag = false;
            for (int vatIndex = 1; vatIndex < 10; vatIndex++)
            {
                decimal vat = GetVatValues(vatIndex);
                // GetVatValues returns zero both for an unset group and for an unreadable reply,
                // so both cases count as "no VAT" here.
                if (vat != decimal.Zero)
                {
                    values[vatIndex] = vat;
                    flag = true;
                }
            }
            // If at least one group is non-zero, all ten slots are written, zeros included. If
            // every group reads zero, the table becomes null, which CheckVatMap reports as -1.
            if (flag)
            {
                if (vatsRTTable == null)
                    vatsRTTable = new Dictionary<int, decimal>();
                AddVat(values, vatsRTTable);
            }
            else
            {
                vatsRTTable = null;
            }
        }

        /// <summary>
        /// Device-side tables keyed 0 to 9. vatsRTTable is keyed by VAT group. vatsRTDepTable and
        /// vatsRTDepSaleType use key i for device department i + 89.
        /// </summary>
        public static Dictionary<int, decimal> vatsRTTable = new Dictionary<int, decimal>();
        public static Dictionary<int, decimal> vatsRTDepTable = new Dictionary<int, decimal>();
        public static Dictionary<int, int> vatsRTDepSaleType = new Dictionary<int, int>();
        /// <summary>
        /// load the dep on the rt
        /// 10 - 14  --> IVA fuori campo
        /// 90 - 99 --> 0-9
        /// vat group assigned to a specific dep need to be identical to the one assigned of the vats(1-9)
        /// </summary>
        public static void LoadRTDepVats(BLogic _BL)
        {
            // Slot i holds the VAT of device department i + 89, so slot 1 is department 90 and
            // slot 9 is department 98. Slot 0 stays zero, which lines it up with the group table
            // and the local table.
            decimal[] values = new decimal[10]; //array of vat assigned to every dep
            decimal[] valuesSaleType = new decimal[10]; //array of sale type assigned to every dep
            int tmp_VATGroup = 0;
            int tmp_saleType = 0;
            for (int i = 1; i < 10; i++)
            {
                // Group and sale type are passed by ref and are not reset between iterations, so
                // an empty reply leaves the previous department's values in place.
                GetDepVatValues(i + 90 - 1, ref tmp_VATGroup, ref tmp_saleType);
                // Turns the department's group number into a percentage. This needs vatsRTTable to
                // be non-null and to contain that group key; CheckVatMap calls this method only
                // after checking the table is non-null.
                values[i] = vatsRTTable[tmp_VATGroup];
                if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType))
                {
                    // Sale types are handled only on type "M" firmware at release 10.04 or later,
                    // or type "I" at release 6.04 or later. CpuSwRelease is parsed with the
                    // invariant culture, so it must look like "10.04". The same test recurs
                    // throughout the class.
                    if ((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04M) || (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04M))
                    {
                        // The device flag 1 becomes local type 2 (services, as SetDepsIVA uses it)
                        // and any other flag becomes 1 (goods), so both sides use the same
                        // numbering.
                        if (tmp_saleType == 1)
                        { tmp_saleType = 2; }
                        else
                        { tmp_saleType = 1; }
                        valuesSaleType[i] = tmp_saleType;
                    }
                }
            }
            AddVat(values, vatsRTDepTable);
            if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType))
            {
                if ((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04M) || (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04M))
                    AddSaleType(valuesSaleType, vatsRTDepSaleType);
            }
        }
        /// <summary>
        /// Local tables keyed by rt_vats DEP, 0 to 9, holding the VAT percent, sale type and
        /// optional date of each department. vatsRTIDDep maps an rt_vats row ID to device
        /// department DEP + 89.
        /// </summary>
        public static Dictionary<int, decimal> vatsTcposRTTable = new Dictionary<int, decimal>();
        public static Dictionary<int, int> vatsTcposRTTableSaleType = new Dictionary<int, int>();
        public static Dictionary<int, DateTime?> vatsTcposRTTableDate = new Dictionary<int, DateTime?>();
        public static Dictionary<int, int> vatsRTIDDep = new Dictionary<int, int>();
        /// <summary>
        /// build the new vats Table that have to be one per department
        /// </summary>
		public static void LoadTCPOSVats(BLogic _BL)
        {
            LocalDB localDB = _BL.DB;
            decimal[] vats = new decimal[10];
            DateTime?[] vatsDate = new DateTime?[10];
            // Every used department defaults to sale type 1 (goods); slot 0 defaults to 0, meaning
            // none.
            decimal[] saleTypes = new decimal[] { 0, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
            // Without an rt_vats table nothing is written, so the dictionaries keep whatever a
            // previous call left in them.
            if (localDB.TableExists("rt_vats"))
            {
                DbRtVat[] array;
                string query = string.Format("SELECT * FROM rt_vats order by dep");
                DataTable dt = _BL.DB.ExecuteDataTable(query);
                DataColumnCollection dataColumnCollection = dt.Columns;
                // When the rt_snd_vat column exists, only rows flagged 1 are used. Otherwise every
                // row is used and a warning is shown for 30, telling the operator to close the
                // till and run the database script.
                if (dataColumnCollection.Contains("rt_snd_vat"))
                {
                    array = _BL.DB.SelectObjectArray<DbRtVat>("SELECT * FROM rt_vats where rt_snd_vat = 1 order by dep", int.MaxValue, false);
                }
                else
                {
                    array = _BL.DB.SelectObjectArray<DbRtVat>("SELECT * FROM rt_vats order by dep", int.MaxValue, false);
                    _BL.MsgWarning("Colonna mancante rt_snd_vat nella tabella rt_vats. Chiudere la cassa e lanciare script sul DB", 30);
                }
                // index counts rows processed so far, including the current one. The loop below
                // therefore compares against slots 0 to index - 2, which are DEP-indexed slots,
                // not earlier rows.
                int index = 0;
                foreach (DbRtVat dbRtVat in array)
                {
                    index++;
                    if (dbRtVat.DEP > 0 && dbRtVat.DEP < 10)
                    {
                        bool exist = false;
                        // A row is skipped if one of those slots has the same percent, the same
                        // date (or no date on both sides) and the same sale type. For example,
                        // rows DEP 1 at 22%, DEP 2 at 10% and DEP 3 at 22% with equal sale type
                        // and no date leave slot 3 at zero. A zero-percent row with no date and
                        // sale type 0 matches slot 0 once index reaches 2.
                        for (int i = 0; i < index - 1; i++)
                        {
                            if (dbRtVat.RTDATE == DateTime.MinValue)
                            {
                                if (dbRtVat.VatPercent == vats[i] && !vatsDate[i].HasValue && (decimal)dbRtVat.RTSaleTypes == saleTypes[i])
                                {
                                    exist = true;
                                    break;
                                }
                            }
                            else
                            {
                                if (dbRtVat.VatPercent == vats[i] && dbRtVat.RTDATE == vatsDate[i] && (decimal)dbRtVat.RTSaleTypes == saleTypes[i])
                                {
                                    exist = true;
                                    break;
                                }
                            }
                        }
                        if (exist) continue;

                        vats[dbRtVat.DEP] = dbRtVat.VatPercent;
                        if ((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04M) ||
                            (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04M))
                        {
                            // A row with sale type 0 keeps the default of 1 from the initial
                            // array; the message only tells the operator about it.
                            if (dbRtVat.RTSaleTypes != 0)
                            {
                                saleTypes[dbRtVat.DEP] = dbRtVat.RTSaleTypes;
                            }
                            else
                            {
                                string message = string.Format("Sales attribute null for department {0} in rt_vats, try to setting default GOOD", dbRtVat.DEP);
                                FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T(message));
                            }
                        }
                        // DateTime.MinValue in RTDATE means no date. A stored date later lets
                        // AreDictionariesEqual tolerate a mismatch and set rt_date_next.
                        if (dbRtVat.RTDATE == DateTime.MinValue)
                        {
                            vatsDate[dbRtVat.DEP] = null;
                        }
                        else
                        {
                            vatsDate[dbRtVat.DEP] = dbRtVat.RTDATE;
                        }
                        // Overwrites the mapping on repeated calls so the dictionary can be reused
                        // without a duplicate-key exception.
                        if (vatsRTIDDep.ContainsKey(dbRtVat.ID))
                        {
                            vatsRTIDDep[dbRtVat.ID] = dbRtVat.DEP + 90 - 1;
                        }
                        else
                        {
                            vatsRTIDDep.Add(dbRtVat.ID, dbRtVat.DEP + 90 - 1);
                        }
                    }
                }
                AddVat(vats, vatsTcposRTTable);
                AddVatDate(vatsDate, vatsTcposRTTableDate);
                if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType))
                {
                    if ((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04M) ||
                        (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04M))
                    {
                        // Slots with no VAT, including those skipped as duplicates, get sale type
                        // 0, which AreSalesEqual ignores.
                        for(int index1 = 0; index1 < 10; index1++)
                        {
                            if (vats[index1] == decimal.Zero)
                            {
                                saleTypes[index1] = 0;
                            }
                        }
                        AddSaleType(saleTypes, vatsTcposRTTableSaleType);
                    }
                }
            }
        }
        public static void AddVat(decimal[] vats, Dictionary<int, decimal> vatsTable)
        {
            // Copies slot i into key i, overwriting existing keys, so the dictionary always ends
            // up with exactly the array's indices as keys.
            for (int i = 0; i < vats.Length; i++)
            {
                decimal k = vats[i];
                if (vatsTable.ContainsKey(i))
                    vatsTable[i] = k;
                else
                    vatsTable.Add(i, k);
            }
        }
        public static void AddSaleType(decimal[] vats, Dictionary<int, int> vatsSaleType)
        {
            for (int i = 0; i < vats.Length; i++)
            {
                // Sale types are kept as decimals in the arrays and turned into ints here through
                // SafeConvert.
                int k = SafeConvert.ToInt32(vats[i]);
                if (vatsSaleType.ContainsKey(i))
                    vatsSaleType[i] = k;
                else
                    vatsSaleType.Add(i, k);
            }
        }
        public static void AddVatDate(DateTime?[] vats, Dictionary<int, DateTime?> vatsTableDate)
        {
            for (int i = 0; i < vats.Length; i++)
            {
                DateTime? k = vats == null ? null : vats[i];
                if (vatsTableDate.ContainsKey(i))
                    vatsTableDate[i] = k;
                else
                    vatsTableDate.Add(i, k);
            }
        }

        #region RT

        public static bool SetTRParse(BaseDeviceConnection MyConnection)
        {
            string text = string.Empty;
            if (MyConnection != null)
            {
                // Fixed parse-mode command. Success means any non-empty reply that does not start
                // with "ERR"; a null connection returns false without sending anything.
                string cmd = "20500101";
                MyConnection.SendFrame(cmd, out text, 5000, Trl.T("Setting parse command"));
                if (!text.StartsWith("ERR") && !string.IsNullOrEmpty(text))
                {
                    Trace.Trc("OK set RT parse command");
                    return true;
                }
                else
                {
                    Trace.Trc("Error on set RT parse command");
                    return false;
                }
            }
            return false;
        }

        public static bool SetTRservice(BaseDeviceConnection MyConnection, string tecFiscalCode, string vatLab, string custVat, string rtservicedate)
        {
            string text = string.Empty;
            if (MyConnection != null)
            {
                // Fixed-width layout: the fiscal code is padded to 16 characters and the two VAT
                // fields to 30 each, followed by the date as given. PadRight never shortens, so
                // longer values shift every later field.
                string cmd = string.Format("900203{0}{1}{2}{3}", tecFiscalCode.PadRight(16, ' '), vatLab.PadRight(30, ' '), custVat.PadRight(30, ' '), rtservicedate);
                MyConnection.SendFrame(cmd, out text, 5000, Trl.T("Setting service date command"));
                if (!text.StartsWith("ERR") && !string.IsNullOrEmpty(text))
                {
                    Trace.Trc("OK set RT service date command");
                    return true;
                }
                else
                {
                    Trace.Trc("Error on set RT service date");
                    return false;
                }
            }
            return false;
        }

        public static DateTime GetTRService(BaseDeviceConnection MyConnection, out string custVat)
        {
            DateTime serviceDate = DateTime.MinValue;
            custVat = string.Empty;
            if (MyConnection != null)
            {
                string cmd = "920203000";
                string text = string.Empty;
                MyConnection.SendFrame(cmd, out text, 5000, Trl.T("Querying rt service reading"));
                if (!text.StartsWith("ERR") && !string.IsNullOrEmpty(text))
                {
                    // The reply carries the service date at offset 10 as 12 characters in
                    // ddMMyyHHmmss form, and the customer VAT at offset 68 as 30 space-padded
                    // characters. ParseExact throws if the date is malformed.
                    string dateText = SafeConvert.ToString(text.Substring(10, 12));
                    serviceDate = DateTime.ParseExact(dateText, "ddMMyyHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                    custVat = SafeConvert.ToString(text.Substring(68, 30)).Trim();
                }
                else
                {
                    Trace.Trc("Error on get RT Date Service");
                }
            }
            // DateTime.MinValue is returned when there is no connection or the device answers with
            // an error.
            return serviceDate;
        }

        /// <summary>
        /// get vat values from device 
        /// cmd 4205   /"nn" valore percentuale IVA su RT
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>
        public static decimal GetVatValues(int group)
        {
            string cmdParse = "4205";
            // The group is sent as two digits, for example group 3 becomes "420503".
            string cmd = cmdParse + group.ToString("00");
            string text;
            FiscalDevice.MyInstance.MyConnection.SendFrame(cmd, out text, 5000, Trl.T("Reading VAT% currently assigned to VAT group ") + group);
            decimal vatResult = decimal.Zero;
            // Only a 10-character reply that echoes "4205" is accepted. For example, "4205012200"
            // yields "2200" / 100 = 22.00; any other reply gives zero.
            if (!string.IsNullOrEmpty(text) && text.IndexOf(cmdParse) == 0 && text.Length == 10)
            {
                vatResult = SafeConvert.ToDecimal(text.Substring(6)) / 100m;
            }
            Trace.Trc("IVA su RT {0} - {1}", group, vatResult);
            return vatResult;
        }
        /// <summary>
        /// get dep values from device
        /// cmd 4202/nn info reparto
        /// </summary>
        /// <param name="group"></param>
        /// <param name="VATGroup"></param>
        public static void GetDepVatValues(int group, ref int VATGroup, ref int saleType)
        {
            string cmdParse = "4202";
            string cmd = cmdParse + group.ToString("00");
            string text = string.Empty;
            FiscalDevice.MyInstance.MyConnection.SendFrame(cmd, out text, 5000, Trl.T("Querying information for department ") + group);
            if (!string.IsNullOrEmpty(text))
            {
                // The department's VAT group is read from the two characters at offset 54 and, on
                // sale-type firmware, the flag from the character at offset 71. A short or
                // non-numeric reply makes int.Parse throw.
                VATGroup = int.Parse(text.Substring(54, 2));
                if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType))
                {
                    if ((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04M) ||
                        (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04M))
                        saleType = int.Parse(text.Substring(71, 1));
                }
            }
            Trace.Trc("IVA su RT Dep. {0} - {1} - {2}", group, VATGroup, saleType);
        }
        /// <summary>
        /// Set percentage VAT on a specified department group
        /// "MFPSetVAT(g,v)" where 
        /// "g" is the departments group index 
        /// and "v" is the percentage VAT
        /// </summary>
        public static void SetIVAs(int index, decimal vatPercent)
        {
            string cmdParse = "4005";
            string text = string.Empty;
            string cmd = string.Empty;
            string eng = string.Format(Trl.T("Setting vat group ") + index + Trl.T(" to ") + vatPercent + " % ");
            // The percent is sent as hundredths in four digits, the same format GetVatValues
            // reads. For example, index 1 at 22% gives "4005012200", and 10.5% gives "1050".
            cmd = cmdParse + index.ToString("00") + Convert.ToInt32(Math.Round(vatPercent * 100m, 0)).ToString("0000");
            FiscalDevice.MyInstance.MyConnection.SendFrame(cmd, out text, 5000, eng);
            // An "ERR" reply is retried once with the same frame. Only a second failure is shown
            // to the operator; a non-error reply needs no check.
            if (text != null && text.StartsWith("ERR"))
            {
                text = string.Empty;
                FiscalDevice.MyInstance.MyConnection.SendFrame(cmd, out text, 5000, eng);
                if (text != null && text.StartsWith("ERR"))
                {
                    FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("Error on " + eng));
                }
            }
            Trace.Trc("Set IVA: {0} ", cmd);
        }
        /// <summary>
        /// Set department group
        /// </summary>
        public static void SetDepsIVA(int index, int vatIndex, decimal VatPercent, int saleTypes)
        {
            string cmdParse = "4002";
            string text = string.Empty;
            string cmd = string.Empty;
            decimal progTot = decimal.Zero;
            int progSale = 0;
            string name;
            // The label sent to the device is built from the percent and, on sale-type firmware,
            // gets " Servizi" for type 2 or " Beni" otherwise.
            name = Trl.T("Dep. VAT ") + VatPercent + "%";

            if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType))
            {
                if (((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04M) ||
                    (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04M)) && saleTypes != 0)
                { 
                    if (saleTypes == 2)
                        name += " Servizi";
                    else
                        name += " Beni";
                }
            }
            string eng = string.Format(Trl.T("Setting department ") + index + ": " + name);
            // Layout: code, department two digits, name padded to 20, three zero amounts, "0", VAT
            // group two digits, a zero amount, two "00" counters and two spaces. Only the name and
            // the group vary between departments.
            cmd = cmdParse + index.ToString("00") + name.PadRight(20) + FiscalDevice.MyInstance.Utils.FormatPrice(progTot) + FiscalDevice.MyInstance.Utils.FormatPrice(progTot) + FiscalDevice.MyInstance.Utils.FormatPrice(progTot) + "0" + vatIndex.ToString("00") + FiscalDevice.MyInstance.Utils.FormatPrice(progTot) + progSale.ToString("00") + progSale.ToString("00") + "  ";
            if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType))
            {
                if (((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04M) ||
                    (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04M)) && saleTypes != 0)
                {
                    // On sale-type firmware with a non-zero type, a five-character suffix is added
                    // whose first character is 1 for services and 0 for goods; with type 0 nothing
                    // is added.
                    if (saleTypes == 2)
                        cmd += "10000";
                    else
                        cmd += "00000";
                }
            }

            FiscalDevice.MyInstance.MyConnection.SendFrame(cmd, out text, 5000, eng);
            if (text != null && text.StartsWith("ERR"))
            {
                text = string.Empty;
                FiscalDevice.MyInstance.MyConnection.SendFrame(cmd, out text, 5000, eng);
                if (text != null && text.StartsWith("ERR"))
                {
                    FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("Error on " + eng));
                }
            }
            Trace.Trc("Set DEP: {0} ", cmd);
        }

        /// <summary>
        /// this function set all the Ivas and the Deps
        /// </summary>
        public static void RebuilIVAs(BLogic _BL)
        {
            Trace.Trc("-------------------Start Rebuild IVAs/Deps------------------");
            DbRtVat[] vatWithoutEmpty = new DbRtVat[20];
            DbRtVat[] array;
            string query = string.Format("SELECT * FROM rt_vats order by dep");
            DataTable dt = _BL.DB.ExecuteDataTable(query);
            DataColumnCollection dataColumnCollection = dt.Columns;
            if (dataColumnCollection.Contains("rt_snd_vat"))
            {
                // Zero-percent rows are excluded here, unlike in LoadTCPOSVats, so only real rates
                // are programmed.
                array = _BL.DB.SelectObjectArray<DbRtVat>("SELECT * FROM rt_vats where rt_snd_vat = 1 and VAT_Percent != 0 order by dep", int.MaxValue, false);
            }
            else
            {
                array = _BL.DB.SelectObjectArray<DbRtVat>("SELECT * FROM rt_vats where VAT_Percent != 0  order by dep", int.MaxValue, false);
                _BL.MsgWarning("Colonna mancante rt_snd_vat nella tabella rt_vats. Chiudere la cassa e lanciare script sul DB ", 30);
            }
            query = string.Format("select rt_sale_types from rt_setup where id = 1");
            int saleType = 0;
            // Default sale type from rt_setup row 1, used for rows whose own type is neither 1 nor
            // 2.
            saleType = SafeConvert.ToInt32(_BL.DB.ExecuteScalar(query));
            // At most 20 rows are kept in order of DEP; the programming loop below uses only the
            // first 10 slots, and empty slots stay null.
            for (int index = 0; index < vatWithoutEmpty.Length && index < array.Length; index++)
            {
                vatWithoutEmpty[index] = array[index];
            }
            // Departments 10 to 14 are set to groups of the same number with zero percent and no
            // sale type before anything else.
            SetDepsIVA(10, 10, decimal.Zero, 0);
            SetDepsIVA(11, 11, decimal.Zero, 0);
            SetDepsIVA(12, 12, decimal.Zero, 0);
            SetDepsIVA(13, 13, decimal.Zero, 0);
            SetDepsIVA(14, 14, decimal.Zero, 0);
            // All departments 90 to 99 are pointed at group 0 and all groups 1 to 9 are zeroed, so
            // entries the rows no longer use do not keep old values.
            for (int i = 90; i < 100; i++)
            {
                SetDepsIVA(i, 0, decimal.Zero, 0);
            }
            for (int i = 1; i < 10; i++)
            {
                SetIVAs(i, decimal.Zero);
            }
            for (int index = 0; index < 10; index++)
            {
                DbRtVat vat = vatWithoutEmpty[index];
                if (vat != null && vat.DEP < 10)
                {
                    bool flag = false;
                    int refIndex = 0;
                    // Looks for an earlier row with the same percent so that both departments
                    // share one VAT group instead of using a second group with the same rate.
                    for (int i = 0; i < index; i++)
                    {
                        if (vatWithoutEmpty[i].VatPercent == vat.VatPercent)
                        {
                            flag = true;
                            refIndex = vatWithoutEmpty[i].DEP;
                            break;
                        }
                    }
                    if (!flag)
                        SetIVAs(vat.DEP, vat.VatPercent);
                    // The device department is computed from the row's own DEP before DEP is
                    // replaced, so DEP 3 still maps to department 92.
                    int depIndex = vat.DEP + 90 - 1;
                    // DEP is overwritten on the in-memory row, and later rows matching this one
                    // pick up the shared group. For example, DEP 1 at 22%, DEP 2 at 10% and DEP 3
                    // at 22% program groups 1 and 2, and departments 90 and 92 both point at group
                    // 1.
                    if (flag)
                        vat.DEP = refIndex;
                    // A row's own sale type is used only when it is 1 or 2; any other value falls
                    // back to the rt_setup default, which the trace labels Beni for 1 and Servizi
                    // otherwise.
                    if (vat.RTSaleTypes == 1 || vat.RTSaleTypes == 2)
                    {
                        SetDepsIVA(depIndex, vat.DEP, vat.VatPercent, vat.RTSaleTypes);
                    }
                    else
                    {
                        Trace.Trc("Manca rt_sale_type in rt_vats, metto default: {0} ({1})", saleType, (saleType == 1) ? "Beni" : "Servizi");
                        SetDepsIVA(depIndex, vat.DEP, vat.VatPercent, saleType);
                    }
                }
            }
            Trace.Trc("-------------------Stop Rebuild IVAs/Deps------------");
        }

        /// <summary>
        /// check is vats database is aligned with CPU vats
        /// </summary>
        public static int CheckVatMap(BLogic _BL)
        {
            // The flag is cleared here because AreDictionariesEqual only ever sets it, never
            // clears it.
            rt_date_next = false;
            Trace.Trc("Loading RT Vats");
            LoadRTVats(_BL);//vats on cpu
            Trace.Trc("Loading RT vats on tcpos");
            LoadTCPOSVats(_BL);//vats on tcpos

            //check vats aligned
            if (vatsRTTable == null || vatsRTTable.Count == 0)
            {
                // Returns -1 when the device has no VAT group set, before departments are read,
                // since LoadRTDepVats needs this table.
                Trace.Trc("----------------------RT vats table is null or empty------------------");
                return -1;
            }

            Trace.Trc("Loading RT Deps");
            LoadRTDepVats(_BL);//deps on cpu

            bool vatTableSame = false;
            // Local per-department VATs against device groups with flag 0, where a mismatched
            // local value that occurs in several departments is tolerated.
            vatTableSame = AreDictionariesEqual(vatsTcposRTTable, vatsRTTable, vatsTcposRTTableDate, 0);

            bool vatDepTableSame = false;
            // Local per-department VATs against device departments 90 to 98 with flag 1, where
            // every undated mismatch fails.
            vatDepTableSame = AreDictionariesEqual(vatsTcposRTTable, vatsRTDepTable, vatsTcposRTTableDate, 1);
            // The device's groups and departments must use the same set of rates, ignoring order
            // and repeats; the zero in key 0 of both tables is included.
            List<decimal> listVatValue = vatsRTTable.Values.Distinct().ToList();
            List<decimal> listDepValue = vatsRTDepTable.Values.Distinct().ToList();

            bool vatDepSame = false;
            vatDepSame = AreDictionariesEqual(listVatValue, listDepValue);
            if (!vatDepSame)
            {
                Trace.Trc("Check RT Table - RT Dep Table");
            }
            if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType))
            {
                // Sale types are compared only on sale-type firmware; otherwise the same three VAT
                // checks decide the result.
                if ((FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04M) || (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04M))
                {
                    bool vatSaleTypeSame = false;
                    vatSaleTypeSame = AreSalesEqual(vatsTcposRTTableSaleType, vatsRTDepSaleType);
                    foreach (KeyValuePair<int, int> pair2 in vatsTcposRTTableSaleType)
                    {
                        Trace.Trc("tcpos dep: index {0} - value {1}", SafeConvert.ToInt32(pair2.Key), SafeConvert.ToInt32(pair2.Value));
                    }
                    foreach (KeyValuePair<int, int> pair2 in vatsRTDepSaleType)
                    {
                        Trace.Trc("RT dep: index {0} - value {1}", SafeConvert.ToInt32(pair2.Key), SafeConvert.ToInt32(pair2.Value));
                    }
                    // Any mismatch returns -2, so -2 takes precedence over -3 even when
                    // rt_date_next was also set.
                    if (!vatTableSame || vatDepTableSame == false || vatDepSame == false || !vatSaleTypeSame)
                    {
                        Trace.Trc("------------------------------ Wrong Table vats, but login allowed ---------------------------------");
                        return -2;
                    }
                }
                else
                {
                    if (!vatTableSame || vatDepTableSame == false || vatDepSame == false)
                    {
                        Trace.Trc("------------------------------ Wrong Table vats, but login allowed ---------------------------------");
                        return -2;
                    }
                }
            }
            else
            {
                if (!vatTableSame || vatDepTableSame == false || vatDepSame == false)
                {
                    Trace.Trc("------------------------------ Wrong Table vats, but login allowed ---------------------------------");
                    return -2;
                }
            }
            // Returns -3 only when all tables matched and at least one difference was excused by a
            // dated local row.
            if (rt_date_next)
            {
                Trace.Trc("tcpos have to insert a vat in rt on next closing");
                return -3;
            }
            // Zero means the database and the device are aligned.
            return 0;
        }

        public static bool AreDictionariesEqual(List<decimal> listValue1, List<decimal> listValue2)
        {
            // Both lists are sorted before comparing, so order does not matter but length does.
            return listValue1.OrderBy(v => v).SequenceEqual(listValue2.OrderBy(v => v));
        }

        public static bool AreSalesEqual(Dictionary<int, int> dict1, Dictionary<int, int> dict2)
        {
            bool areEqual = true;
            foreach (KeyValuePair<int, int> pair in dict1)
            {
                // Local entries with sale type 0 (departments without VAT) are not checked.
                if (pair.Value == 0)
                    continue;
                // A key missing from the device table is ignored here, whereas the VAT comparison
                // fails on a missing key.
                if (dict2.TryGetValue(pair.Key, out int n))
                {
                    if (!(n == pair.Value))
                    {
                        areEqual = false;
                        break;
                    }
                }
            }
            return areEqual;
        }

        public static bool AreDictionariesEqual(Dictionary<int, decimal> dict1, Dictionary<int, decimal> dict2, Dictionary<int, DateTime?> dict3, int flag)
        {
            bool areEqual = true;
            foreach (KeyValuePair<int, decimal> pair in dict1)
            {
                // Only keys of dict1 are checked; extra keys in dict2 do not affect the result.
                if (dict2.TryGetValue(pair.Key, out decimal v2))
                {
                    if (v2 != pair.Value)
                    {
                        if (dict3.TryGetValue(pair.Key, out DateTime? v3))
                        {
                            // A differing value whose local row has a date is accepted and marked
                            // for insertion at the next closing through rt_date_next; checking
                            // then goes on with the next key.
                            if (v3 != null)
                            {
                                rt_date_next = true;//inseriamo vat sul chiusura
                                continue;
                            }
                            else
                            {
                                if (flag == 1)
                                {
                                    areEqual = false;
                                }
                                else
                                {
                                    // With flag 0, an undated mismatch fails only if the local
                                    // value occurs once in dict1. For example, local {0:0, 3:0}
                                    // against device group 3 at 5% passes, because 0 occurs twice
                                    // locally.
                                    var countContains = dict1.Values.ToList().Where(val => val == pair.Value).Count();
                                    if (countContains == 1)
                                    {
                                        areEqual = false;
                                    }
                                }
                                if (!areEqual) break;
                            }
                        }
                        else
                        {
                            areEqual = false;
                            break;
                        }
                    }
                }
                else
                {
                    areEqual = false;
                    break;
                }
            }
            return areEqual;
        }
        /// <summary>
        /// Shared result flag for CheckVatMap: set by AreDictionariesEqual and cleared at the start
        /// of each CheckVatMap call.
        /// </summary>
        public static bool rt_date_next = false;
        #endregion
    }
}
