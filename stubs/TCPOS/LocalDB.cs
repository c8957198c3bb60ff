// Stand-in for the TCPOS host: the local database on SQLite (record mapping, transaction save from its XML image, archive files)
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using TCPOS.DbHelper;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.DataClasses;

namespace TCPOS.FrontEnd.LocalDatabase
{
	public class LocalDB : IDisposable
	{
		static LocalDB() => SQLitePCL.Batteries_V2.Init();

		readonly SqliteConnection connection;

		// Opens the database file; a new file gets the host tables (HostTables.sql).
		public LocalDB(string file)
		{
			Created = !File.Exists(file);
			connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file }.ToString());
			connection.Open();
			LocalDbDirectory = Path.GetDirectoryName(Path.GetFullPath(file)) + Path.DirectorySeparatorChar;
			if (Created)
				using (var sql = new StreamReader(typeof(LocalDB).Assembly.GetManifestResourceStream("TCPOS.HostTables.sql")))
					ExecuteScript(sql.ReadToEnd());
		}

		public bool Created { get; }
		public string LocalDbDirectory { get; }
		// There is no central database: everything is in this one.
		public bool Online => false;
		public DbTill Till { get; private set; }
		public DbShop Shop { get; private set; }
		public DbVat[] Vats { get; private set; } = new DbVat[0];
		public DbSystemParameters SystemParameters { get; set; } = new DbSystemParameters();

		// Loads the till this host runs as, its shop (the first one) and the VAT rates.
		public void SelectTill(int tillId)
		{
			Till = GetAllTillByID(tillId) ?? throw new ArgumentException("No till with id " + tillId);
			Shop = SelectObject<DbShop>("select * from shops order by id", false);
			Vats = SelectObjectArray<DbVat>("select * from vats order by id", int.MaxValue, false);
		}

		public void Dispose() => connection.Dispose();

		#region SQL

		// Runs several statements separated by ';'.
		public void ExecuteScript(string sql) => Execute(sql);

		public object ExecuteScalar(string sql)
		{
			lock (connection)
				using (var cmd = Command(sql))
					return cmd.ExecuteScalar();
		}

		public DataTable ExecuteDataTable(string sql)
		{
			var table = new DataTable();
			lock (connection)
				using (var cmd = Command(sql))
				using (var reader = cmd.ExecuteReader())
				{
					for (int i = 0; i < reader.FieldCount; i++)
						table.Columns.Add(reader.GetName(i), typeof(object));
					var values = new object[reader.FieldCount];
					while (reader.Read())
					{
						reader.GetValues(values);
						table.Rows.Add(values);
					}
				}
			return table;
		}

		public DataTable CentralDbSelectDataTable(string sql) => ExecuteDataTable(sql);

		public bool TableExists(string name) =>
			SafeConvert.ToInt32(Scalar("select count(*) from sqlite_master where type = 'table' and name = @p0 collate nocase", name)) > 0;

		public void InsertComplexRecord(DbComplexRecord record)
		{
			lock (connection)
				using (var tx = connection.BeginTransaction())
				{
					foreach (string sql in record.PreStatements)
						Execute(sql);
					tx.Commit();
				}
		}

		public void InsertPluginRecord(DbGenericRecord record) => Insert(record.TableName, record.OtherFields);

		long Insert(string table, IEnumerable<KeyValuePair<string, object>> values, bool replace = false)
		{
			var list = values.ToList();
			string sql = string.Format("INSERT {0}INTO {1} ({2}) VALUES ({3}); SELECT last_insert_rowid()", replace ? "OR REPLACE " : "", table,
				string.Join(", ", list.Select(v => v.Key)), string.Join(", ", list.Select((v, i) => "@p" + i)));
			return (long)Scalar(sql, list.Select(v => v.Value).ToArray());
		}

		object Scalar(string sql, params object[] args)
		{
			lock (connection)
				using (var cmd = Command(sql, args))
					return cmd.ExecuteScalar();
		}

		void Execute(string sql, params object[] args)
		{
			lock (connection)
				using (var cmd = Command(sql, args))
					cmd.ExecuteNonQuery();
		}

		SqliteCommand Command(string sql, params object[] args)
		{
			var cmd = connection.CreateCommand();
			cmd.CommandText = sql;
			for (int i = 0; i < args.Length; i++)
				cmd.Parameters.AddWithValue("@p" + i, ToDb(args[i]));
			return cmd;
		}

		// Dates as 'yyyy-MM-dd HH:mm:ss' text (what SqlHelper.TO_DATE compares with), enums and flags as numbers.
		static object ToDb(object value)
		{
			switch (value)
			{
				case null: return DBNull.Value;
				case DateTime d: return d.ToString(SqlHelper.DateFormat, CultureInfo.InvariantCulture);
				case decimal m: return (double)m;
				case bool b: return b ? 1 : 0;
				case Enum e: return Convert.ToInt32(e);
				default: return value;
			}
		}

		#endregion

		#region records

		public T SelectObject<T>(string sql, bool fromCentralDb) where T : new() => SelectObjectArray<T>(sql, 1, fromCentralDb).FirstOrDefault();

		// Fills the public [DbField] fields by column name (any case); other columns are kept as the record's other fields.
		public T[] SelectObjectArray<T>(string sql, int maxRows, bool fromCentralDb) where T : new()
		{
			var fields = DbFields(typeof(T)).ToDictionary(f => f.Key, f => f.Value, StringComparer.OrdinalIgnoreCase);
			var result = new List<T>();
			lock (connection)
				using (var cmd = Command(sql))
				using (var reader = cmd.ExecuteReader())
					while (result.Count < maxRows && reader.Read())
					{
						var record = new T();
						for (int i = 0; i < reader.FieldCount; i++)
						{
							object value = reader.GetValue(i);
							if (fields.TryGetValue(reader.GetName(i), out FieldInfo field))
								field.SetValue(record, FromDb(value, field.FieldType));
							else if (record is LocalDBClassBase other)
								other[reader.GetName(i)] = value is DBNull ? null : value;
						}
						result.Add(record);
					}
			return result.ToArray();
		}

		static IEnumerable<KeyValuePair<string, FieldInfo>> DbFields(Type type) =>
			type.GetFields(BindingFlags.Public | BindingFlags.Instance)
				.Select(f => new KeyValuePair<string, FieldInfo>(f.GetCustomAttribute<DbFieldAttribute>()?.Name, f))
				.Where(f => f.Key != null);

		// NULL gives the type's default (DateTime.MinValue for dates); SQLite's long/double/text become the field's type.
		static object FromDb(object value, Type type)
		{
			Type t = Nullable.GetUnderlyingType(type) ?? type;
			if (value == null || value is DBNull)
				return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
			if (t.IsEnum)
				return Enum.ToObject(t, SafeConvert.ToInt32(value));
			if (t == typeof(bool))
				return SafeConvert.ToBoolean(value);
			if (t == typeof(int))
				return SafeConvert.ToInt32(value);
			if (t == typeof(decimal))
				return SafeConvert.ToDecimal(value);
			if (t == typeof(DateTime))
				return SafeConvert.ToDate(value);
			if (t == typeof(string))
				return SafeConvert.ToString(value);
			return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
		}

		// Writes the record into its [DbTable] table (insert, or replace the row with the same id).
		void SaveRecord(LocalDBClassBase record)
		{
			string table = record.GetType().GetCustomAttribute<DbTableAttribute>().Name;
			var values = DbFields(record.GetType()).Select(f => new KeyValuePair<string, object>(f.Key, f.Value.GetValue(record)))
				.Concat(record.OtherFields).ToList();
			var id = values.FirstOrDefault(v => v.Key.Equals("id", StringComparison.OrdinalIgnoreCase));
			if (SafeConvert.ToInt32(id.Value) == 0)
				values.Remove(id);
			long newId = Insert(table, values, true);
			record.GetType().GetField("ID")?.SetValue(record, (int)newId);
		}

		public void ChangeShiftAndSerialize(DbShift shift, bool closeShift, bool serializeToFile) => SaveRecord(shift);

		public DbVat GetVatByID(int id, DateTime date) => Vats.FirstOrDefault(v => v.ID == id);   // the rates have no validity dates here

		public DbArticle GetArticleByID(int id) => SelectObject<DbArticle>("select * from articles where id = " + id, false);

		public DbTill GetAllTillByID(int id) => SelectObject<DbTill>("select * from tills where id = " + id, false);

		public DbPricelevel GetPricelevelByID(int id) => SelectObject<DbPricelevel>("select * from pricelevels where id = " + id, false);

		public DbPayment[] GetPayments(DbPayment.PaymentType type) =>
			SelectObjectArray<DbPayment>("select * from payments where payment_type = " + (int)type + " order by id", int.MaxValue, false);

		// The till's bill template (non-fiscal receipts, vouchers): by default the host's own BillTemplate.xslt.
		public DbTemplate GetTemplateByIDOrFile(int id) => GetTemplateByIDOrFile(id, "BillTemplate.xslt");

		// The template row, else the XSLT file of that name in the database folder or else the host's own one in the
		// application folder (e.g. FiscalBillTemplate.xslt), else none.
		public DbTemplate GetTemplateByIDOrFile(int id, string defaultFile)
		{
			DbTemplate template = SelectObject<DbTemplate>("select * from templates where id = " + id, false);
			if (template != null || defaultFile == null)
				return template;
			string file = new[] { LocalDbDirectory, AppDomain.CurrentDomain.BaseDirectory }
				.Select(dir => Path.Combine(dir, defaultFile)).FirstOrDefault(File.Exists);
			return file == null ? null : new DbTemplate { ID = id, Xslt = File.ReadAllText(file) };
		}

		#endregion

		#region transactions

		// Writes the transaction's DB image (plug-ins add fields, child records and <execute> statements through the events),
		// stores it (transactions, trans_articles, trans_payments, child records, then the statements) and, if asked, the archive file.
		public void SaveTransaction(Transaction t, bool serializeToFile, bool training)
		{
			if (training)
				return;   // training transactions are not kept
			BLogic bl = t.BL;
			bool setCurrent = bl != null && bl.CurrentTransaction == null;
			if (setCurrent)
				bl.CurrentTransaction = t;   // the plug-ins read the current transaction while it is saved
			try { StoreImage(XElement.Parse(DbImage(t, bl?.PM))); }
			finally
			{
				if (setCurrent)
					bl.CurrentTransaction = null;
			}
			if (serializeToFile)
				SerializeTransactionToFile(t, TransactionFile(t.TillID, t.TransNum, t.TransDate));
		}

		static string DbImage(Transaction t, PluginManager pm)
		{
			var w = new XmlStringWriter();
			w.WriteStartElement("image");
			w.WriteStartElement("transactions");
			w.WriteField("guid", t.GUID);
			w.WriteField("till_id", t.TillID);
			w.WriteField("trans_num", t.TransNum);
			w.WriteField("split_num", t.SplitNum);
			w.WriteField("trans_date", t.TransDate);
			w.WriteField("bookkeeping_date", t.BookkeepingDate.Date);
			w.WriteField("operator_id", t.OperatorID);
			w.WriteField("total", t.Total);
			w.WriteField("fiscal_bill", t.FiscalBillNum);
			w.WriteField("fiscal_closing_num", t.FiscalClosingNum);
			w.WriteField("fiscal_return_id", t.FiscalReturnID);
			w.WriteField("delete_type", (int)t.DeleteType);
			w.WriteField("invoice_num", t.InvoiceNum);
			pm?.RaiseSerializeToDbTransItemInElement(w, t);
			foreach (TransArticle a in t.GetTransactionItems<TransArticle>(true).Where(a => !a.Deleted))
			{
				w.WriteStartElement("trans_articles");
				w.WriteField("article_id", a.Data?.ID);
				w.WriteField("description", a.Description);
				w.WriteField("quantity", a.Quantity);
				w.WriteField("unit_price", a.UnitPrice);
				w.WriteField("total_price", a.DiscountedAmount);
				w.WriteField("vat_id", a.VatID);
				w.WriteField("vat_percent", a.VatPercent);
				pm?.RaiseSerializeToDbTransItemInElement(w, a);
				w.WriteEndElement();
				pm?.RaiseSerializeToDbTransItemOutOfElement(w, a);
			}
			foreach (TransPayment p in t.GetPayments())
			{
				w.WriteStartElement("trans_payments");
				w.WriteField("payment_id", p.Data.ID);
				w.WriteField("amount", p.Amount);
				pm?.RaiseSerializeToDbTransItemInElement(w, p);
				w.WriteEndElement();
				pm?.RaiseSerializeToDbTransItemOutOfElement(w, p);
			}
			w.WriteEndElement();
			pm?.RaiseSerializeToDbTransItemOutOfElement(w, t);
			w.WriteEndElement();
			return w.ToString();
		}

		// In a record element, leaf elements are fields and elements with children are child records (given transaction_id).
		void StoreImage(XElement image)
		{
			lock (connection)
				using (var tx = connection.BeginTransaction())
				{
					long id = StoreRecord(image.Element("transactions"), null);
					foreach (XElement record in image.Elements().Where(e => e.Name != "transactions" && e.Name != "execute"))
						StoreRecord(record, id);
					foreach (XElement statement in image.Elements("execute"))
						Execute(statement.Value);
					tx.Commit();
				}
		}

		long StoreRecord(XElement record, long? transactionId)
		{
			var values = record.Elements().Where(e => !e.HasElements)
				.Select(e => new KeyValuePair<string, object>(e.Name.LocalName, e.Value.Length == 0 ? null : e.Value)).ToList();
			if (transactionId.HasValue)
				values.Add(new KeyValuePair<string, object>("transaction_id", transactionId.Value));
			long id = Insert(record.Name.LocalName, values);
			foreach (XElement child in record.Elements().Where(e => e.HasElements))
				StoreRecord(child, transactionId ?? id);
			return id;
		}

		string TransactionFile(int tillId, int transNum, DateTime transDate) =>
			string.Format(CultureInfo.InvariantCulture, "{0}trans_{1}_{2:yyyyMMddHHmmss}_{3}.xml", LocalDbDirectory, tillId, transDate, transNum);

		// The archive file of a transaction of this till with that number on that day, or null when there is none.
		public string FindTransaction(int transNum, bool fromCentralDb, bool includeTraining, DateTime transDate) =>
			Directory.GetFiles(LocalDbDirectory, string.Format(CultureInfo.InvariantCulture, "trans_{0}_{1:yyyyMMdd}??????_{2}.xml", Till.ID, transDate, transNum)).FirstOrDefault();

		public void SerializeTransactionToFile(Transaction t, string fileName) => TransactionArchive.Write(t).Save(fileName);

		public Transaction LoadTransactionFile(string fileName, BLogic bl)
		{
			var t = (Transaction)TransactionArchive.Read(XElement.Load(fileName));
			t.bl = bl;
			t.CalculateTransTotal();
			return t;
		}

		#endregion
	}

	// XML archive of a transaction tree: simple-valued public members, data records, custom fields and sub-items.
	internal static class TransactionArchive
	{
		const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance;

		static bool IsSimple(Type t)
		{
			t = Nullable.GetUnderlyingType(t) ?? t;
			return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(List<decimal>);
		}

		// Objects kept whole: data records and the like (not other items, not collections).
		static bool IsRecord(Type t) => t.IsClass && !typeof(TransItem).IsAssignableFrom(t) && !typeof(System.Collections.IEnumerable).IsAssignableFrom(t)
			&& t.GetConstructor(Type.EmptyTypes) != null;

		// Public fields and settable properties worth keeping.
		static IEnumerable<(string Name, Type Type, Func<object, object> Get, Action<object, object> Set)> Stored(Type type) =>
			type.GetFields(Members).Where(f => !f.IsInitOnly).Select(f => (f.Name, f.FieldType, (Func<object, object>)f.GetValue, (Action<object, object>)f.SetValue))
				.Concat(type.GetProperties(Members).Where(p => p.GetIndexParameters().Length == 0 && p.GetSetMethod(true) != null)
					.Select(p => (p.Name, p.PropertyType, (Func<object, object>)p.GetValue, (Action<object, object>)p.SetValue)))
				.Where(m => IsSimple(m.Item2) || IsRecord(m.Item2));

		public static XElement Write(object o)
		{
			var e = new XElement(o is TransItem ? "item" : "record", new XAttribute("type", o.GetType().AssemblyQualifiedName));
			foreach (var m in Stored(o.GetType()))
			{
				object value = m.Get(o);
				if (value != null && IsRecord(m.Type))
				{
					XElement record = Write(value);
					record.Add(new XAttribute("name", m.Name));
					e.Add(record);
				}
				else if (value != null)
					e.Add(new XElement("value", new XAttribute("name", m.Name), value is List<decimal> list ? string.Join(";", list.Select(d => Text(d))) : Text(value)));
			}
			if (o is LocalDBClassBase other)
				foreach (var f in other.OtherFields.Where(f => f.Value != null && IsSimple(f.Value.GetType())))
					e.Add(new XElement("other", new XAttribute("name", f.Key), new XAttribute("type", f.Value.GetType().AssemblyQualifiedName), Text(f.Value)));
			if (o is TransItem item)
			{
				foreach (var f in item.CustomFields.Where(f => f.Value != null && IsSimple(f.Value.GetType())))
					e.Add(new XElement("custom", new XAttribute("name", f.Key), new XAttribute("type", f.Value.GetType().AssemblyQualifiedName), Text(f.Value)));
				for (int i = 0; i < item.SubItemsCount; i++)
					e.Add(Write(item[i]));
			}
			return e;
		}

		public static object Read(XElement e)
		{
			Type type = Type.GetType((string)e.Attribute("type"), true);
			object o = Activator.CreateInstance(type, true);
			var members = Stored(type).ToDictionary(m => m.Name);
			foreach (XElement v in e.Elements())
			{
				string name = (string)v.Attribute("name");
				switch (v.Name.LocalName)
				{
					case "value": members[name].Set(o, Parse(v.Value, members[name].Type)); break;
					case "record": members[name].Set(o, Read(v)); break;
					case "other": ((LocalDBClassBase)o)[name] = Parse(v.Value, Type.GetType((string)v.Attribute("type"))); break;
					case "custom": ((TransItem)o).SetCustomField(name, Parse(v.Value, Type.GetType((string)v.Attribute("type")))); break;
					case "item": ((TransItem)o).AddItem((TransItem)Read(v)); break;
				}
			}
			return o;
		}

		static string Text(object value) => value is Enum ? value.ToString() : XmlStringWriter.Text(value);

		static object Parse(string text, Type type)
		{
			Type t = Nullable.GetUnderlyingType(type) ?? type;
			if (t == typeof(List<decimal>))
				return text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s, CultureInfo.InvariantCulture)).ToList();
			if (t.IsEnum)
				return Enum.Parse(t, text);
			if (t == typeof(bool))
				return text == "1";
			if (t == typeof(DateTime))
				return DateTime.ParseExact(text, SqlHelper.DateFormat, CultureInfo.InvariantCulture);
			return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
		}
	}
}
