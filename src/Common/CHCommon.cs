/*
 * Installs one language pack's files and database script, reporting each step's outcome as a
 * boolean plus the shared static szError message. The language name comes from the folder holding
 * the executable. Each copy method reads its source relative to the current working directory and
 * writes under HCLanguagePack.szHCPath, which must already hold the install path. The script
 * method reads a .sql file and hands it to ExecuteScript, which runs every batch inside one
 * CHCDBHandler transaction.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Text;

namespace HCLanguagePack.Common
{
	public class CHCommon
	{		
		/// <summary>
		/// Holds only the latest error message; each failing step overwrites it, and success never
		/// clears it.
		/// </summary>
		public static string szError = "";
		public CHCommon()
		{			
		}
		
		public string GetLanguages()
		{
			string szLang = "";

			try
			{
				string szExecPath = Application.ExecutablePath;
				DirectoryInfo di = new DirectoryInfo(szExecPath);
				// The executable path's parent is its folder, so a program at
				// C:\Packs\French\setup.exe yields "French".
				szLang = di.Parent.Name;				
			}
			catch
			{
				szError = "Error occurred while retrieving language name.";
			}

			return szLang;
		}

		public bool CopyContentXML(string szLanguage)
		{
			bool bIsTrue = true;
			string szFile = szLanguage+"/Contents.xml";
			try
			{				
				FileInfo fi = new FileInfo(szFile);
				if(!fi.Exists)
				{
					szError = "Contents(XML) file not found.";
					bIsTrue = false;
				}
				else
				{					
					// The destination is the install path's Web\Languages\<language>\Contents.xml,
					// and an existing file there is overwritten.
					string szPath = HCLanguagePack.szHCPath + @"\Web\Languages\"+szLanguage;					
					DirectoryInfo dirnew = new DirectoryInfo(szPath);
					if(!dirnew.Exists)
					{
						dirnew.Create();
					}					
					// A fresh DirectoryInfo is built so that Exists reflects the directory just
					// created.
					dirnew = new DirectoryInfo(szPath);
					if(dirnew.Exists)
					{						
						fi.CopyTo(szPath + @"\Contents.xml", true);																	
					}
				}
			}
			catch(Exception)
			{
				szError = "Some unhandled exception has occurred while copying Contents(XML) file.";
				bIsTrue = false;
			}

			return bIsTrue;
		}

		public bool CopyErrorCodesXML(string szLanguage)
		{
			bool bIsTrue = true;
			// The source is INI/ErrorCodes_<language>.xml under the working directory; it is
			// copied into the install path's INI folder under the same name.
			string szFile = @"INI/ErrorCodes_"+szLanguage+".xml";
			try
			{				
				FileInfo fi = new FileInfo(szFile);
				if(!fi.Exists)
				{
					szError = "Error Codes (XML) file not found.";
					bIsTrue = false;
				}
				else
				{					
					string szPath = HCLanguagePack.szHCPath + @"\INI";					
					DirectoryInfo dirnew = new DirectoryInfo(szPath);
					if(!dirnew.Exists)
					{
						dirnew.Create();
					}					
					dirnew = new DirectoryInfo(szPath);
					if(dirnew.Exists)
					{						
						fi.CopyTo(szPath + @"\ErrorCodes_"+szLanguage+".xml", true);																	
					}
				}
			}
			catch(Exception)
			{
				szError = "Some unhandled exception has occurred while copying Error Codes (XML) file.";
				bIsTrue = false;
			}

			return bIsTrue;
		}

		public bool UpdateSignupTemplates(string szLanguage)
		{
			bool bIsTrue = true;
			// A language named "French" reads its script from French.sql in the working directory.
			string szFile = szLanguage+".sql";
			
			try
			{				
				FileInfo fi = new FileInfo(szFile);
				if(!fi.Exists)
				{
					szError = "Database script file not found.";
					bIsTrue = false;
				}
				else
				{					
					using(StreamReader sr = fi.OpenText())
					{
						bIsTrue = ExecuteScript(sr);
					}
				}
			}
			catch(Exception)
			{
				szError = "Some unhandled exception has occurred while updating database";
				bIsTrue = false;
			}

			return bIsTrue;
		}

		/// <summary>
		/// Runs the script in batches split on lines that are exactly "GO"; lines with spaces or
		/// lowercase do not split. Text after the last GO runs as the final batch.
		/// </summary>
		public bool ExecuteScript(StreamReader stream)
		{
			bool
				bIsSuccess = true;
			
			// One transaction spans all batches, so a failure in any batch also rolls back the
			// batches before it.
			CHCDBHandler objHCDBHandler = new CHCDBHandler();			
			objHCDBHandler.BeginTransaction();

			try
			{				
				string s;
				// Gets each line from the stream
				StringBuilder currentScript = new StringBuilder();
				int								iLines	=	0;
				int								iLinesCurrent = 0;

				while ((s = stream.ReadLine()) != null) 
				{
					iLines ++;
					iLinesCurrent ++;
					// Example: lines "A", "GO", "B" send "A" plus a newline as one batch, then "B"
					// after the loop ends.
					if(s == "GO")
					{
						objHCDBHandler.ExecuteNonQuery(currentScript.ToString());																		
						currentScript = new StringBuilder();						
						iLinesCurrent = 0;
					}
					else
					{
						currentScript.Append(s);
						currentScript.Append(Environment.NewLine);
					}				
				}
				// Trailing text made only of whitespace is not sent.
				if(currentScript.ToString().Trim() != "")
				{
					objHCDBHandler.ExecuteNonQuery(currentScript.ToString());
				}
				objHCDBHandler.CommitTransaction();
			}
			catch
			{
				szError = "Some unhandled exception has occurred while updating database.";
				bIsSuccess = false;
				objHCDBHandler.RollBackTransaction();
			}
			finally
			{
				// Runs after either commit or rollback, releasing the transaction and the
				// connection in both cases.
				objHCDBHandler.Dispose();
			}
			return bIsSuccess;
		}
	}
}
