using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using HCLanguagePack;
using HCLanguagePack.Common;
using Xunit;

namespace HCLanguagePack.Tests
{
	/// <summary>
	/// Each test gets a fresh working folder and install folder, and the host's registry values
	/// in a registry folder of the run's own.
	/// </summary>
	public class InstallTests
	{
		private static readonly string m_szRoot = Path.Combine(Path.GetTempPath(), "hclp-" + Guid.NewGuid().ToString("N"));
		private readonly string m_szInstall;

		static InstallTests()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(m_szRoot, "registry"));
		}

		public InstallTests()
		{
			string szTest = Path.Combine(m_szRoot, Guid.NewGuid().ToString("N"));
			m_szInstall = Path.Combine(szTest, "install");
			Directory.CreateDirectory(Path.Combine(szTest, "pack"));
			Directory.SetCurrentDirectory(Path.Combine(szTest, "pack"));
			SetKey("InstallPath", m_szInstall);
			CHCommon.szError = "";
			HCLanguagePack.szHCPath = m_szInstall;
		}

		private static void SetKey(string szName, string szValue)
		{
			using(RegistryKey objKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Advanced Communications\HostingController\General"))
				objKey.SetValue(szName, szValue);
		}

		private static void WriteFile(string szPath, string szText)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(szPath)));
			File.WriteAllText(szPath, szText);
		}

		[Fact]
		public void CopySteps_PutFilesUnderInstallPath_OverwritingOldCopies()
		{
			WriteFile("French/Contents.xml", "<Contents>new</Contents>");
			WriteFile("INI/ErrorCodes_French.xml", "<ErrorCodes>new</ErrorCodes>");
			string szContents = Path.Combine(m_szInstall, "Web", "Languages", "French", "Contents.xml");
			string szErrorCodes = Path.Combine(m_szInstall, "INI", "ErrorCodes_French.xml");
			WriteFile(szContents, "old");
			CHCommon objCommon = new CHCommon();

			Assert.True(objCommon.CopyContentXML("French"));
			Assert.True(objCommon.CopyErrorCodesXML("French"));

			Assert.Equal("<Contents>new</Contents>", File.ReadAllText(szContents));
			Assert.Equal("<ErrorCodes>new</ErrorCodes>", File.ReadAllText(szErrorCodes));
		}

		[Fact]
		public void CopySteps_MissingSource_GiveFalseAndOwnMessage()
		{
			CHCommon objCommon = new CHCommon();

			Assert.False(objCommon.CopyContentXML("French"));
			Assert.Equal("Contents(XML) file not found.", CHCommon.szError);
			Assert.False(objCommon.CopyErrorCodesXML("French"));
			Assert.Equal("Error Codes (XML) file not found.", CHCommon.szError);
		}

		[Fact]
		public void GetConnectionString_ReadsRegistry_DecryptsOnlyLongPassword()
		{
			SetKey("DatabaseServer", "127.0.0.1,1433");
			SetKey("DatabaseName", "HC");
			SetKey("DBUserID", "hcuser");
			SetKey("DBUserPassword", "short");
			Assert.Equal("server=127.0.0.1,1433;database=HC;uid=hcuser;pwd=short;", new CHCDBHandler().getConnectionString());

			string szPassword = "a stored password of 31 bytes!!";
			SetKey("DBUserPassword", Convert.ToBase64String(Encoding.UTF8.GetBytes(szPassword)));
			Assert.Equal("server=127.0.0.1,1433;database=HC;uid=hcuser;pwd=" + szPassword + ";", new CHCDBHandler().getConnectionString());
		}
	}
}
