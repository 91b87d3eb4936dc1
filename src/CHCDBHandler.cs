/*
 * Builds a SQL Server connection from registry settings and runs text commands over it, optionally
 * inside one transaction. BeginTransaction, or the constructor given true, marks the handler as
 * transaction-bound. The next private Open then opens the connection and starts a read-uncommitted
 * transaction, and CreateCommand attaches that transaction to each command. CommitTransaction or
 * RollBackTransaction ends the transaction and closes the connection, and Dispose releases both
 * objects. Without a transaction, Open just opens or reopens the one shared connection.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using Microsoft.Win32;
using HCAdminLib;

namespace HCLanguagePack
{
	public class CHCDBHandler
	{
		/// <summary>
		/// Shared by every command this handler creates; Open creates it on first use.
		/// </summary>
		private SqlConnection m_con;
		private SqlTransaction m_trans;
		/// <summary>
		/// When true, Open starts a transaction and CreateCommand enlists commands in it.
		/// </summary>
		private bool m_bisTransDependent;
		private string m_szRegisteryKey = @"SOFTWARE\Advanced Communications\HostingController\";
		private Enum_TransState m_transState;
		
		#region Constructor		
		public CHCDBHandler()
		{			
			this.m_bisTransDependent = false;
			this.m_transState = Enum_TransState.NotTransaction;
		}		
		public CHCDBHandler(Boolean isTransDependent)
		{
			if(isTransDependent)
				//this set the connection					
				this.BeginTransaction();
			else
			{
				m_bisTransDependent = false;
				m_transState = Enum_TransState.NotTransaction;
			}
		}
		#endregion

		//	starts the Transaction.		
		public void BeginTransaction()
		{		
			// A second call while a transaction is running does nothing, so a running transaction
			// is not replaced.
			if(m_transState != Enum_TransState.Started)
			{
				m_bisTransDependent = true;						
				m_transState = Enum_TransState.Begin;
				this.Open();											
			}
		}
		public void RollBackTransaction()
		{
			//this will rollback the Transaction, if the open began one.
			if(m_trans != null)
			{
				m_trans.Rollback();
				m_trans.Dispose();
			}
			m_transState = Enum_TransState.RolledBack;
			this.Close();
		}
		/// <summary>
		/// Requires a transaction started through BeginTransaction followed by a successful Open.
		/// </summary>
		public void CommitTransaction()
		{
			//this will commit the Transaction.
			m_trans.Commit();
			m_trans.Dispose();			
			m_transState = Enum_TransState.Commited;	
			this.Close();
			
		}		
		//	Read registery
		public string ReadKey(string szHead, string szKey)
		{
			RegistryKey LocalMac;
			RegistryKey RegKey;

			LocalMac = Registry.LocalMachine; 
			// The subkey is looked up under HKEY_LOCAL_MACHINE beneath the fixed base path; a
			// missing subkey or value yields an empty string rather than null.
			RegKey = LocalMac.OpenSubKey(m_szRegisteryKey + szHead);
			if(RegKey == null)
				return "";
			//Read Value
			string szValue;
			object objValue = RegKey.GetValue(szKey);
			szValue = objValue == null ? "" : objValue.ToString();			
			RegKey.Close();
			LocalMac.Close();
			return szValue;
		}				
		public string getConnectionString()
		{
			try
			{
				string szPass;
				szPass = ReadKey("General", "DBUserPassword");
				// Passwords of 44 or more characters go through Decrypt with a fresh random
				// seven-digit number; shorter ones go into the connection string as stored.
				if(szPass.Length >= 44)
				{
					Random objRandom = new Random();
					int iNumber = objRandom.Next(1000000, 9999999);
					string szNumber = iNumber.ToString();
					HCAdminLib.AuthenticationClass objAuth = new HCAdminLib.AuthenticationClass();
					szPass = objAuth.Decrypt(szPass, szNumber, 0);
				}
				string szConnectionString =	"server=" + ReadKey("General", "DatabaseServer")+";"+
					"database=" + ReadKey("General", "DatabaseName")+";"+									
					"uid=" + ReadKey("General", "DBUserID")+";"+
					"pwd=" + szPass+";";

				return szConnectionString;
			}
			catch(Exception )
			{
				// Any failure while building the string, including a registry read, yields an
				// empty connection string.
				return "";
			}
		}

		public SqlConnection getConnection()
		{
			if(m_con == null)
			{
				this.Open();
				return m_con;
			}
			else
				//connection already exists
				return m_con;
		}
		public SqlCommand CreateCommand(string szQuery)
		{
			// Opening here also starts the pending transaction when BeginTransaction ran before
			// the first command.
			this.Open();
			SqlCommand command = new SqlCommand(szQuery, m_con);
			if(m_bisTransDependent==true)
				command.Transaction = m_trans;
			// CommandTimeout is in seconds, so 1000 lets a long script batch run for about sixteen
			// minutes.
			command.CommandTimeout=1000;
			command.CommandType=CommandType.Text;
			return command;
		}
		public int ExecuteNonQuery (string strSQL)
		{
			this.Open();
			SqlCommand command = this.CreateCommand(strSQL);
			int result=command.ExecuteNonQuery();
			command.Dispose();
			return result;
		}
	
		private void Open()
		{
			// Exceptions from opening or from starting the transaction are discarded here; callers
			// see them only when a command later runs.
			try
			{
				if(!m_bisTransDependent)
				{
					//this will open the connection depending upon the state of the connection
					if(m_con == null)
					{
						m_con = new SqlConnection(getConnectionString());
						m_con.Open();
					}	
					else if(m_con.State == ConnectionState.Closed)
						m_con.Open();
				}
				else
				{
					// Only the Begin state opens and starts a transaction; in Started the existing
					// connection and transaction are reused, so repeated Open calls are harmless.
					if(Enum_TransState.Begin == m_transState)
					{
						//this will open the connection depending upon the state of the connection						
						if(m_con == null)
						{
							m_con = new SqlConnection(getConnectionString());
							m_con.Open();
						}
						else if(m_con.State == ConnectionState.Closed)
							m_con.Open();
						m_transState = Enum_TransState.Started;
						m_trans = m_con.BeginTransaction(IsolationLevel.ReadUncommitted);
					}
				}
			}
			catch(Exception )
			{
			}
		}
		public void Close()
		{
			if(m_con != null)			
				m_con.Close();
		}
		public void Dispose()
		{
			if(m_bisTransDependent && m_trans != null)
			{
				m_trans.Dispose();
				m_trans = null;
			}
			if( m_con != null)
			{
				m_con.Dispose();
				m_con = null;
			}
		}
	}
}
