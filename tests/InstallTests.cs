/*
 * Tests the language-pack installer against a local database server: a Python script fronting a
 * SQLite file, with the host's registry values kept in a registry folder made for this run.
 * SqlServerHost is an xUnit class fixture, so one server and one database file serve every test in
 * InstallTests and are killed when the class finishes. Each test's constructor empties
 * SignupTemplates, makes fresh folders, moves the working directory into its own pack folder,
 * rewrites the registry values and clears the static CHCommon.szError. The code under test then
 * reads its input files relative to that folder and its settings from that registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using HCLanguagePack;
using HCLanguagePack.Common;
using Xunit;

namespace HCLanguagePack.Tests
{
	/// <summary>
	/// The SQL Server stand-in of stubs/, on a free port of 127.0.0.1 and a SQLite file of the run's
	/// own that holds the host's table.
	/// </summary>
	public class SqlServerHost : IDisposable
	{
		/// <summary>
		/// Four parent folders above the folder holding the test binaries, where the stubs/ and
		/// pack/ folders are read from.
		/// </summary>
		public static readonly string m_szRepo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
		/// <summary>
		/// GetTempFileName creates this file empty; the schema script run in the constructor fills
		/// it before the server starts.
		/// </summary>
		public readonly string m_szDatabase = Path.GetTempFileName();
		public readonly int m_iPort;
		private readonly Process m_objServer;

		public SqlServerHost()
		{
			// Binding to port 0 lets the OS choose a free port; the listener is stopped at once so
			// the server process can bind that port itself.
			TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
			objListener.Start();
			m_iPort = ((IPEndPoint)objListener.LocalEndpoint).Port;
			objListener.Stop();
			Sql(File.ReadAllText(Path.Combine(m_szRepo, "stubs/host.sql")));
			// The server gets the plain password, while the registry holds its Base64 form, which
			// Decrypt turns back into this text.
			m_objServer = Process.Start("python3", string.Format("\"{0}/stubs/sqlserver.py\" {1} \"{2}\" hcuser \"{3}\"", m_szRepo, m_iPort, m_szDatabase, InstallTests.m_szPassword));
			// Tries to connect up to 100 times, 100 ms apart (about 10 s in all), until the server
			// accepts; if it never does, the loop just ends.
			for(int i = 0; i < 100; i++)
			{
				try
				{
					new TcpClient("127.0.0.1", m_iPort).Close();
					break;
				}
				catch(SocketException)
				{
					Thread.Sleep(100);
				}
			}
		}

		/// <summary>
		/// Runs one statement on the SQLite file, outside the stand-in, and gives its first value.
		/// </summary>
		public string Sql(string szQuery)
		{
			// The query arrives on stdin, so quotes in the SQL need no escaping. The script
			// commits so writes persist and prints the first column of the first row, or an empty
			// line when there are no rows.
			ProcessStartInfo objInfo = new ProcessStartInfo("python3", "-c \"import sqlite3,sys; c=sqlite3.connect(sys.argv[1]); r=c.execute(sys.stdin.read()).fetchall(); c.commit(); print(r[0][0] if r else '')\" \"" + m_szDatabase + "\"");
			objInfo.UseShellExecute = false;
			objInfo.RedirectStandardInput = true;
			objInfo.RedirectStandardOutput = true;
			using(Process objPython = Process.Start(objInfo))
			{
				objPython.StandardInput.Write(szQuery);
				// Closing stdin ends the script's read(); without it the script would wait for
				// more input.
				objPython.StandardInput.Close();
				// Output is read fully before WaitForExit so a full pipe cannot block both
				// processes.
				string szOut = objPython.StandardOutput.ReadToEnd().Trim();
				objPython.WaitForExit();
				return szOut;
			}
		}

		public void Dispose()
		{
			m_objServer.Kill();
		}
	}

	/// <summary>
	/// Each test gets a fresh working folder and install folder, and the host's registry values
	/// in a registry folder of the run's own.
	/// </summary>
	public class InstallTests : IClassFixture<SqlServerHost>
	{
		private const string m_szKey = @"SOFTWARE\Advanced Communications\HostingController\General";
		public const string m_szPassword = "a stored password of 31 bytes!!";
		/// <summary>
		/// Static, so every test in the run shares one root that holds the registry folder and each
		/// test's own folder.
		/// </summary>
		private static readonly string m_szRoot = Path.Combine(Path.GetTempPath(), "hclp-" + Guid.NewGuid().ToString("N"));
		private readonly string m_szInstall;
		private readonly SqlServerHost m_objHost;

		static InstallTests()
		{
			// Set in the static constructor, before any test touches Registry, so Mono's
			// file-based registry is kept under this run's root.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(m_szRoot, "registry"));
		}

		public InstallTests(SqlServerHost objHost)
		{
			m_objHost = objHost;
			// The fixture's database is shared by all tests, so the table is emptied and every
			// count starts at 0.
			objHost.Sql("DELETE FROM SignupTemplates");
			string szTest = Path.Combine(m_szRoot, Guid.NewGuid().ToString("N"));
			m_szInstall = Path.Combine(szTest, "install");
			Directory.CreateDirectory(Path.Combine(szTest, "pack"));
			// Relative paths, such as French.sql written by the tests, land in this per-test pack
			// folder.
			Directory.SetCurrentDirectory(Path.Combine(szTest, "pack"));
			SetKey("InstallPath", m_szInstall);
			// SQL Server's "host,port" form, pointing at the fixture's port.
			SetKey("DatabaseServer", "127.0.0.1," + objHost.m_iPort);
			SetKey("DatabaseName", "HC");
			SetKey("DBUserID", "hcuser");
			// Base64 of the UTF-8 bytes, the form the Decrypt in HCAdminLib reverses.
			SetKey("DBUserPassword", Convert.ToBase64String(Encoding.UTF8.GetBytes(m_szPassword)));
			// szError is static, so it is cleared to keep one test's message out of the next.
			CHCommon.szError = "";
		}

		private static void SetKey(string szName, string szValue)
		{
			using(RegistryKey objKey = Registry.LocalMachine.CreateSubKey(m_szKey))
				objKey.SetValue(szName, szValue);
		}

		private static void WriteFile(string szPath, string szText)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(szPath)));
			File.WriteAllText(szPath, szText);
		}

		private static void CopyFromPack(string szFrom, string szTo)
		{
			WriteFile(szTo, File.ReadAllText(Path.Combine(SqlServerHost.m_szRepo, "pack", szFrom)));
		}

		private static Control Find(Form objForm, string szName)
		{
			// Searches direct children only and throws if no control has that name.
			return objForm.Controls.Find(szName, false)[0];
		}

		[Fact]
		public void CopySteps_MissingSource_GiveFalseAndOwnMessage()
		{
			CHCommon objCommon = new CHCommon();

			// The fresh pack folder holds no source files, so both copies fail and each sets its
			// own message.
			Assert.False(objCommon.CopyContentXML("French"));
			Assert.Equal("Contents(XML) file not found.", CHCommon.szError);
			Assert.False(objCommon.CopyErrorCodesXML("French"));
			Assert.Equal("Error Codes (XML) file not found.", CHCommon.szError);
		}

		[Fact]
		public void GetConnectionString_ReadsRegistry_DecryptsOnlyLongPassword()
		{
			string szStart = "server=127.0.0.1," + m_objHost.m_iPort + ";database=HC;uid=hcuser;pwd=";
			Assert.Equal(szStart + m_szPassword + ";", new CHCDBHandler().getConnectionString());

			// A short stored value is expected to reach the connection string unchanged, with no
			// decryption.
			SetKey("DBUserPassword", "short");
			Assert.Equal(szStart + "short;", new CHCDBHandler().getConnectionString());
		}

		[Fact]
		public void Install_FromTheForm_WritesRowsAndBothFilesAndShowsGreen()
		{
			// Under the test host, the language is the name of its folder.
			string szLanguage = new CHCommon().GetLanguages();
			CopyFromPack("French.sql", szLanguage + ".sql");
			CopyFromPack("French/Contents.xml", szLanguage + "/Contents.xml");
			CopyFromPack("INI/ErrorCodes_French.xml", "INI/ErrorCodes_" + szLanguage + ".xml");
			string szContents = Path.Combine(m_szInstall, "Web/Languages/" + szLanguage + "/Contents.xml");
			// An existing file at the target shows that the install overwrites it rather than
			// skipping it.
			WriteFile(szContents, "an older copy");
			HCLanguagePack objForm = new HCLanguagePack();

			// The assertions below expect the install steps to have finished by the time Refresh
			// returns.
			objForm.Refresh();

			Assert.Equal("Success: Language Pack installed successfully.", Find(objForm, "lblStatus").Text);
			Assert.Equal(Color.Green, Find(objForm, "lblStatus").ForeColor);
			Assert.Equal("2", m_objHost.Sql("SELECT COUNT(*) FROM SignupTemplates WHERE Language = 'French'"));
			Assert.Equal(File.ReadAllText(szLanguage + "/Contents.xml"), File.ReadAllText(szContents));
			Assert.True(File.Exists(Path.Combine(m_szInstall, "INI/ErrorCodes_" + szLanguage + ".xml")));
		}

		[Fact]
		public void Install_NoInstallPathInRegistry_ShowsRedError()
		{
			// Only InstallPath is removed; the database values stay in place.
			using(RegistryKey objKey = Registry.LocalMachine.CreateSubKey(m_szKey))
				objKey.DeleteValue("InstallPath");
			HCLanguagePack objForm = new HCLanguagePack();

			objForm.Refresh();

			Assert.StartsWith("Error : ", Find(objForm, "lblStatus").Text);
			Assert.EndsWith(" installation not found.", Find(objForm, "lblStatus").Text);
			Assert.Equal(Color.Red, Find(objForm, "lblStatus").ForeColor);
		}

		[Fact]
		public void Window_RunsTheStepsThenFinishEndsTheProgram()
		{
			HCLanguagePack objForm = new HCLanguagePack();
			// WinForms needs an STA thread with its own message loop to show the window.
			Thread objUI = new Thread(() => Application.Run(objForm));
			objUI.SetApartmentState(ApartmentState.STA);
			objUI.Start();
			// Polls for up to 10 s until the status label leaves its default colour.
			for(int i = 0; i < 100 && Find(objForm, "lblStatus").ForeColor == SystemColors.ControlText; i++)
				Thread.Sleep(100);
			// No pack files were copied, so the steps end in the red error state.
			Assert.Equal(Color.Red, Find(objForm, "lblStatus").ForeColor);

			// The click is marshalled onto the UI thread, which owns the button.
			objForm.Invoke(new MethodInvoker(((Button)Find(objForm, "btnFinish")).PerformClick));

			// Finish must end the message loop, so the thread exits within 10 s.
			Assert.True(objUI.Join(10000));
		}

		[Fact]
		public void UpdateSignupTemplates_LastBatchWithoutGo_IsRun()
		{
			// The last batch has no trailing GO, yet both inserts are expected to run.
			WriteFile("French.sql", "INSERT INTO SignupTemplates (Language) VALUES ('French');\nGO\nINSERT INTO SignupTemplates (Language) VALUES ('French');\n");

			Assert.True(new CHCommon().UpdateSignupTemplates("French"));
			Assert.Equal("2", m_objHost.Sql("SELECT COUNT(*) FROM SignupTemplates"));
		}

		[Fact]
		public void UpdateSignupTemplates_FailingBatch_RollsBackEarlierBatches()
		{
			// The second batch fails, so the row from the first must be rolled back, leaving 0.
			WriteFile("French.sql", "INSERT INTO SignupTemplates (Language) VALUES ('French');\nGO\nINSERT INTO NoSuchTable VALUES (1);\nGO\n");

			Assert.False(new CHCommon().UpdateSignupTemplates("French"));
			Assert.Equal("Some unhandled exception has occurred while updating database.", CHCommon.szError);
			Assert.Equal("0", m_objHost.Sql("SELECT COUNT(*) FROM SignupTemplates"));
		}

		[Fact]
		public void UpdateSignupTemplates_MissingScriptOrWrongPassword_Fails()
		{
			Assert.False(new CHCommon().UpdateSignupTemplates("French"));
			Assert.Equal("Database script file not found.", CHCommon.szError);

			WriteFile("French.sql", "INSERT INTO SignupTemplates (Language) VALUES ('French');\nGO\n");
			// A short value is used as-is, so the server rejects the login and nothing is
			// inserted.
			SetKey("DBUserPassword", "wrong");
			Assert.False(new CHCommon().UpdateSignupTemplates("French"));
			Assert.Equal("0", m_objHost.Sql("SELECT COUNT(*) FROM SignupTemplates"));
		}
	}
}
