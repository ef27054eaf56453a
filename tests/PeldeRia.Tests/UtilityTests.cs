/*
 * Covers the utility and logging helpers one behaviour per test: log files and their names,
 * command-line parsing, app settings, database value conversion, data sets, dialog input checks,
 * file and XML helpers, XML configuration with reload, and web request parameters. Tests write
 * into folders from TestUtil.TempDir, read settings in a new application domain and build HTTP
 * requests through TestRequest. The dialog test drives a real form. Most expected values trace how
 * each helper treats empty, missing and malformed input.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using PeldeRia.Log;
using PeldeRia.Utility;
using Xunit;

namespace PeldeRia.Tests
{
	public class UtilityTests
	{
		static readonly Encoding Big5 = Encoding.GetEncoding(950);
		/// <summary>
		/// yyyyMMdd is the date form that the expected log file names carry.
		/// </summary>
		static readonly string Today = DateTime.Today.ToString("yyyyMMdd");

		[Fact]
		public void BkLogFileWritesItsBufferOnDispose()
		{
			string dir = TestUtil.TempDir();
			// ${DATE} is expected to become today's yyyyMMdd, and with this second argument the
			// file is still unwritten until Dispose flushes the buffer.
			BkLogFile log = new BkLogFile(Path.Combine(dir, "bk_${DATE}.log"), 3600);
			log.Write("plain {0}", 1);
			log.WriteWithTime("timed");
			string file = Path.Combine(dir, "bk_" + Today + ".log");
			Assert.False(File.Exists(file));
			log.Dispose();
			Assert.Matches(@"^plain 1\r?\n\d\d:\d\d:\d\d timed\r?\n$", File.ReadAllText(file));
		}

		[Fact]
		public void BkLogFileTimerCallbackRunningAfterDisposeEndsQuietly()
		{
			BkLogFile log = new BkLogFile(Path.Combine(TestUtil.TempDir(), "bk.log"), 3600);
			// After Dispose, the reflective OnTimer call below must return without throwing; the
			// test has no other assert.
			log.Dispose();
			// a timer callback that was already under way when Dispose ran
			typeof(BkLogFile).GetMethod("OnTimer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(log, new object[] { log });
		}

		[Fact]
		public void LogAppendsInCodePage950()
		{
			// The sub folder does not exist yet, so Log.Write is expected to create it.
			string file = Path.Combine(TestUtil.TempDir(), "sub", "w.log");
			Utility.Log.Write(file, "{0}", "中文");
			// {x} goes in as an argument, so it reaches the file as text rather than as a format
			// item; false gives seconds, and true adds milliseconds.
			Utility.Log.WriteWithTime(file, false, "a {0}", "{x}");
			Utility.Log.WriteWithTime(file, true, "b");
			Utility.Log.WriteMulti(file, new[] { "c", "測試" });
			string[] lines = File.ReadAllLines(file, Big5);
			Assert.Equal("中文", lines[0]);
			Assert.Matches(@"^\d\d:\d\d:\d\d a \{x\}$", lines[1]);
			Assert.Matches(@"^\d\d:\d\d:\d\d:\d\d\d b$", lines[2]);
			Assert.Equal(new[] { "c", "測試" }, lines.Skip(3));
		}

		[Fact]
		public void LogPutsARelativeFileBesideTheLibrary()
		{
			string name = Guid.NewGuid().ToString("N") + ".log";
			// A relative name lands in the folder of the library assembly's CodeBase, not the
			// working folder; the GUID name keeps runs apart.
			string file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Utility.Log).Assembly.CodeBase).LocalPath), name);
			Utility.Log.Write(name, "beside");
			try
			{
				Assert.Equal("beside" + Environment.NewLine, File.ReadAllText(file));
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void DailyLogFileNamesTodaysFile()
		{
			// Folder, prefix and date join as folder\prefixyyyyMMdd.log, and with no arguments the
			// folder is "." and the prefix is empty.
			Assert.Equal(@"logs\svc" + Today + ".log", new DailyLogFile("logs", "svc").GetFileName());
			Assert.Equal(@".\" + Today + ".log", new DailyLogFile().GetFileName());
		}

		[Fact]
		public void CmdLineArgsParsesSwitchesAndValues()
		{
			// Traced: -a 1 gives a=1, and the later /a=again does not replace it; = and : both
			// separate a value; both kinds of quotes are stripped; a switch followed by another
			// switch or by nothing reads "true"; stray follows a value and is dropped; 10:30 stays
			// whole as /at's value; names ignore case.
			CmdLineArgs args = new CmdLineArgs(new[] { "-a", "1", "--Bee=2", "/c:3", "/d=\"four 4\"", "/flag",
				"/e", "'five'", "stray", "/a=again", "/at", "10:30", "/last" });
			Assert.Equal("1", args["A"]);
			Assert.Equal("2", args["bee"]);
			Assert.Equal("3", args["c"]);
			Assert.Equal("four 4", args["d"]);
			Assert.Equal("true", args["flag"]);
			Assert.Equal("five", args["e"]);
			Assert.Equal("10:30", args["at"]);
			Assert.Equal("true", args["last"]);
			Assert.Null(args["stray"]);
		}

		// In a new program: a web request makes System.Web take over this one's configuration
		[Fact]
		public void ConfigUtilReadsTheCallersAppSettings()
		{
			// In order: Text; Missing as an empty string; Empty falling back to its default;
			// Number; the int default for Missing; and the exception type from parsing Text as an
			// int.
			Assert.Equal(new[] { "abc", "", "dflt", "42", "7", "FormatException" }, (string[])TestUtil.InNewDomain(ReadAppSettings));
		}
		static void ReadAppSettings()
		{
			string strError = "none";
			try
			{
				ConfigUtil.GetIntValue("Text");
			}
			catch (Exception ex)
			{
				strError = ex.GetType().Name;
			}
			// The array goes back through the domain's data slot, because this method runs in the
			// other domain.
			AppDomain.CurrentDomain.SetData("result", new[] { ConfigUtil.GetValue("Text"), ConfigUtil.GetValue("Missing"),
				ConfigUtil.GetValue("Empty", "dflt"), ConfigUtil.GetIntValue("Number").ToString(), ConfigUtil.GetIntValue("Missing", 7).ToString(), strError });
		}

		[Fact]
		public void DBConvertHandlesNullsAndFallbacks()
		{
			Assert.Equal("", DBConvert.ToString(DBNull.Value));
			Assert.Equal(DateTime.MinValue, DBConvert.ToDateTime(DBNull.Value));
			Assert.Equal(DateTime.MinValue, DBConvert.ToDateTime("not a date"));
			Assert.Equal(0, DBConvert.ToInt(DBNull.Value));
			Assert.Equal(0, DBConvert.ToInt(""));
			// 2.5 yields 2, and a non-numeric string throws rather than giving 0 as empty text
			// does.
			Assert.Equal(2, DBConvert.ToInt(2.5));
			Assert.Throws<FormatException>(() => DBConvert.ToInt("x"));
			Assert.Equal(0.0, DBConvert.ToDouble(""));
			Assert.Equal(DBNull.Value, DBConvert.ToDBValue(null));
			Assert.Equal("", DBConvert.ToObject(DBNull.Value));
			// Dates are clamped between 1753-01-01 and 9999-12-31 23:59:59, and dates in between
			// pass through unchanged.
			Assert.Equal(new DateTime(1753, 1, 1), DBConvert.ToSmallDateTime(DateTime.MinValue));
			Assert.Equal(new DateTime(9999, 12, 31, 23, 59, 59), DBConvert.ToSmallDateTime(DateTime.MaxValue));
			Assert.Equal(new DateTime(2024, 3, 5), DBConvert.ToSmallDateTime(new DateTime(2024, 3, 5)));
		}

		[Fact]
		public void DBHelperLoadsCopiesAndFlattensTables()
		{
			string file = Path.Combine(TestUtil.TempDir(), "data.xml");
			File.WriteAllText(file, "<Root><Item><Id>1</Id><Name>a</Name></Item><Item><Id>2</Id><Name>b</Name></Item></Root>");
			DataSet ds = DBHelper.LoadData(file);
			// Each Item element becomes a row of string cells, and DataSetToArray flattens the
			// rows cell by cell.
			Assert.Equal(new object[] { "1", "a", "2", "b" }, DBHelper.DataSetToArray(ds));

			DataSet copy = new DataSet();
			DBHelper.CopyTable(copy, ds.Tables["Item"], "Copy");
			Assert.Equal(new object[] { "1", "a", "2", "b" }, DBHelper.DataSetToArray(copy));
			// The copy takes the new table name but keeps the column names.
			Assert.Equal("Name", copy.Tables["Copy"].Columns[1].ColumnName);

			DataSet empty = new DataSet();
			empty.Tables.Add("T").Columns.Add("c");
			// A table with no rows gives null, not an empty array.
			Assert.Null(DBHelper.DataSetToArray(empty));
		}

		[Fact]
		public void DlgCheckReadsIntegersWithinBounds()
		{
			TextBox box = new TextBox();
			box.Text = "";
			// true accepts empty text as 0, while false makes it an error that carries the box;
			// non-numeric text fails either way.
			Assert.Equal(0, DlgCheck.GetInt(box, true));
			Assert.Same(box, Assert.Throws<InvalidNumberException>(() => DlgCheck.GetInt(box, false)).objControl);
			box.Text = "x";
			Assert.Throws<InvalidNumberException>(() => DlgCheck.GetInt(box, true));

			box.Text = "10";
			Assert.Equal(10, DlgCheck.GetIntMinMax(box, 1, 10));
			OutOfRangeException ex = Assert.Throws<OutOfRangeException>(() => DlgCheck.GetIntMinMax(box, 1, 9));
			Assert.Equal(new object[] { 1, 9, true }, new object[] { ex.RangeMin, ex.RangeMax, ex.Inclusive });

			Assert.Equal(10, DlgCheck.GetIntMin(box, 10, true));
			// With false, the bound itself is rejected, and the exception reports the open side as
			// int.MaxValue; GetIntMax mirrors this with int.MinValue.
			ex = Assert.Throws<OutOfRangeException>(() => DlgCheck.GetIntMin(box, 10, false));
			Assert.Equal(new object[] { 10, int.MaxValue, false }, new object[] { ex.RangeMin, ex.RangeMax, ex.Inclusive });

			Assert.Equal(10, DlgCheck.GetIntMax(box, 10, true));
			ex = Assert.Throws<OutOfRangeException>(() => DlgCheck.GetIntMax(box, 10, false));
			Assert.Equal(new object[] { int.MinValue, 10, false }, new object[] { ex.RangeMin, ex.RangeMax, ex.Inclusive });
		}

		[Fact]
		public void ProcessDlgExceptionShowsAMessageAndSelectsTheBox()
		{
			using (Form form = new Form())
			{
				TextBox box = new TextBox();
				box.Text = "abc";
				form.Controls.Add(box);
				form.Controls.Add(new Button());
				form.Show();
				string caption = null;
				// ProcessDlgException blocks while its dialog is open, so this Windows Forms timer
				// ticks on the same thread, finds the newest open form other than the test form,
				// records its caption and closes it.
				Timer timer = new Timer();
				timer.Interval = 200;
				timer.Tick += (sender, e) =>
				{
					Form shown = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != form);
					if (shown == null)
						return;
					timer.Stop();
					caption = shown.Text;
					shown.Close();
				};
				timer.Start();
				DlgCheck.ProcessDlgException(new InvalidNumberException(box));
				Assert.Equal("錯誤訊息", caption);
				// After the dialog closes, the box's whole text is selected and the box has focus.
				Assert.Equal(3, box.SelectionLength);
				Assert.True(box.Focused);
			}
		}

		[Fact]
		public void FileHelperMakesFoldersAndReadsText()
		{
			string file = Path.Combine(TestUtil.TempDir(), "a", "b", "x.txt");
			FileHelper.EnsureFolderExists(file);
			Assert.True(Directory.Exists(Path.GetDirectoryName(file)));
			// Only the parent folders are made; the file name does not become a folder.
			Assert.False(Directory.Exists(file));

			File.WriteAllText(file, "中文", Big5);
			// Without an encoding argument, ReadTextFile reads code page 950.
			Assert.Equal("中文", FileHelper.ReadTextFile(file));
			File.WriteAllText(file, "測試", Encoding.UTF8);
			Assert.Equal("測試", FileHelper.ReadTextFile(file, Encoding.UTF8));
		}

		[Fact]
		public void XmlConfigLoadsAndReloadsItsFile()
		{
			string file = Path.Combine(TestUtil.TempDir(), "app.xml");
			File.WriteAllText(file, "<Configuration><MapPath> /maps </MapPath><ConnectTimeout>15</ConnectTimeout>" +
				"<DefaultTimeout>bad</DefaultTimeout><Logger><Sink Assembly='PeldeRia.Tests' Type='PeldeRia.Tests.MemorySink'>" +
				"<Name>xml</Name></Sink></Logger><appSettings><add key='Color' value='red'/><add key='Bad'/><add value='x'/>" +
				"</appSettings></Configuration>");
			XmlConfig config = new XmlConfig();
			config.Init(file);
			try
			{
				// Values are trimmed, the unparsable DefaultTimeout falls back to 60, keys ignore
				// case, and an add with no value reads as empty.
				Assert.Equal("/maps", config.MapPath);
				Assert.Equal(15, config.ConnectTimeout);
				Assert.Equal(60, config.DefaultTimeout);
				Assert.Equal("red", config.GetValue("COLOR"));
				Assert.Equal("", config.GetValue("Bad"));

				MemorySink.Reports.Clear();
				// The Logger section names MemorySink in this assembly, and Fini runs before the
				// reports are checked.
				Logger.SetConfig(config.LoggerString);
				Logger.LogInfo("from xml");
				Logger.Fini();
				Assert.Equal(new object[] { "xml:0:from xml" }, MemorySink.Reports.ToArray());

				File.WriteAllText(file, "<Configuration><Logger/><appSettings><add key='Color' value='blue'/></appSettings></Configuration>");
				// The rewrite is picked up without another Init, and ConnectTimeout, now absent,
				// drops back to 60.
				Assert.True(TestUtil.WaitFor(() => config.GetValue("color") == "blue"));
				Assert.Equal(60, config.ConnectTimeout);
			}
			finally
			{
				config.Dispose();
			}
		}

		[Fact]
		public void XmlUtilReadsNodesAndAttributes()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<r a=' 5 ' b='x' xmlns:p='urn:p'><n> 7 </n><s>bad</s><e/><p:n>4</p:n></r>");
			XmlNode r = doc.DocumentElement;
			// Text is trimmed before parsing and an empty element gives 0; bad text throws unless
			// a default is passed, and that default also covers a missing node.
			Assert.Equal(7, XmlUtil.GetNodeValue_Int(r, "n"));
			Assert.Equal(0, XmlUtil.GetNodeValue_Int(r, "e"));
			Assert.Throws<FormatException>(() => XmlUtil.GetNodeValue_Int(r, "s"));
			Assert.Equal(9, XmlUtil.GetNodeValue_Int(r, "s", 9));
			Assert.Equal(9, XmlUtil.GetNodeValue_Int(r, "missing", 9));
			Assert.Equal(5, XmlUtil.GetAttr_Int(r, "a"));
			Assert.Equal(0, XmlUtil.GetAttr_Int(r, "none"));
			Assert.Throws<FormatException>(() => XmlUtil.GetAttr_Int(r, "b"));
			Assert.Equal(3, XmlUtil.GetAttr_Int(r, "b", 3));

			XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("p", "urn:p");
			Assert.Equal("4", XmlUtil.GetNodeValue_String(r, "p:n", ns));
			Assert.Equal(4, XmlUtil.GetNodeValue_Int(r, "p:n", ns));
			Assert.Equal(8, XmlUtil.GetNodeValue_Int(r, "p:x", 8, ns));
			Assert.Equal("&amp;&lt;a&gt;&quot;&apos;", XmlUtil.XmlEncode("&<a>\"'"));
		}

		[Fact]
		public void RequestParamReadsQueryHeadersAndDefaults()
		{
			// The request has n, d, bad and blank in its query plus an X-Hdr header of 9, and
			// GetInt finds the header as well as query values.
			HttpRequest request = TestRequest.Context("n=5&d=2024/03/05&bad=x&blank=", "", "X-Hdr", "9").Request;
			Assert.Equal(5, RequestParam.GetInt(request, "n"));
			Assert.Equal(3, RequestParam.GetInt(request, "bad", 3));
			Assert.Equal(9, RequestParam.GetInt(request, "X-Hdr"));
			Assert.Equal("def", RequestParam.GetString(request, "missing", "def"));
			// blank is present, so it gives empty text rather than the default.
			Assert.Equal("", RequestParam.GetString(request, "blank", "def"));
			Assert.Equal(new DateTime(2024, 3, 5), RequestParam.GetDate(request, "d"));
			Assert.Equal(DateTime.MinValue, RequestParam.GetDate(request, "bad"));
		}

		[Fact]
		public void WebHelperReadsTheCurrentRequest()
		{
			// WebHelper reads HttpContext.Current, which finally clears so that later tests do not
			// see this request.
			HttpContext.Current = TestRequest.Context("n=5&s=text&d=20240131&bad=2024x131&empty=");
			try
			{
				Assert.Equal(5, WebHelper.GetIntParam("n"));
				Assert.Equal(4, WebHelper.GetIntParam("empty", 4));
				// The default covers only empty input; non-numeric text still throws.
				Assert.Throws<FormatException>(() => WebHelper.GetIntParam("s", 4));
				Assert.Equal("", WebHelper.GetStringParam("missing"));
				Assert.Equal("text", WebHelper.GetStringParam("s"));
				// Dates parse as yyyyMMdd, and bad falls back to the given default.
				Assert.Equal(new DateTime(2024, 1, 31), WebHelper.GetDateParam("d"));
				Assert.Equal(new DateTime(2000, 1, 1), WebHelper.GetDateParam("bad", new DateTime(2000, 1, 1)));
			}
			finally
			{
				HttpContext.Current = null;
			}
		}
	}
}
