/*
 * Reads and writes license usage in SQL Server through stored procedures, with each public method
 * opening its own ReliableSqlConnection using retry settings from ConnectionSettings, running one
 * command and disposing everything before returning. GetUsageDetail, RefreshSequence and
 * CheckLicenseUsage build their commands with CreateSessionCommand, which adds tenant,
 * application, client version and the identity of the session field. The connection id is passed
 * as an InputOutput parameter, and the possibly changed id is handed back through the caller's ref
 * argument. When executing a session command or InsertUsageRecord fails, HandleCommandError
 * receives the exception and the connection parameter before the exception is rethrown. The static
 * members take the connection string and application name as arguments instead of using instance
 * state.
 */
namespace Galtarix.Licensing
{
	using Galtarix.Licensing.SharedData.Properties;
	using Galtarix.SAL.Common;
	using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;
	using System.Linq;

	internal partial class LicenseUsageStore
	{
		/// <summary>
		/// Supplies the machine name, session id, instance id, merge flag, cluster id and user that
		/// CreateSessionCommand sends; being readonly it is assigned only during construction.
		/// </summary>
		private readonly SALicSession session;
		private string tenantCode;
		private string connectionString;
		private string clientVersion;
		private string applicationName;

		public string ConnectionString
		{
			get
			{
				return this.connectionString;
			}

			private set
			{
				this.connectionString = value;
			}
		}

		public string ClientVersion
		{
			get
			{
				return this.clientVersion;
			}

			private set
			{
				this.clientVersion = value;
			}
		}

		internal string TenantCode
		{
			// A null or empty stored code is replaced by the current TenantContext's code and
			// cached, so an explicitly set empty string is also overridden on first read.
			private get
			{
				if (String.IsNullOrEmpty(this.tenantCode))
				{
					this.tenantCode = TenantContext.Current().TenantCode;
				}

				return this.tenantCode;
			}

			set
			{
				this.tenantCode = value;
			}
		}

		public string ApplicationName
		{
			get
			{
				return this.applicationName;
			}

			private set
			{
				this.applicationName = value;
			}
		}

		/// <summary>
		/// Uses a plain stored-procedure command, so no tenant or session parameters are sent, and
		/// a failure propagates without passing through HandleCommandError.
		/// </summary>
		public void SaveUsageDetail(int licenseId, long usageCount, long connectionId, byte[] version)
		{
			using (ReliableSqlConnection connection = new ReliableSqlConnection(this.ConnectionString, ConnectionSettings.ᐁ(), ConnectionSettings.ᐁ()))
			{
				connection.Open();
				using (SqlCommand command = CreateStoredProcedureCommand(StringLookup.ᐁ("ᓍᓋᓘᒗᓕᓒᓌᒼᓎᓝᒯᓎᓊᓝᓞᓛᓎᒾᓜᓊᓐᓎ"), connection))
				{
					command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒬᓘᓗᓗᓎᓌᓝᓒᓘᓗᒲᓍ"), connectionId);
					command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒵᓒᓌᓎᓗᓜᓎᒲᓍ"), licenseId);
					command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒾᓜᓊᓐᓎᒬᓘᓞᓗᓝ"), usageCount);
					command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒿᓎᓛᓜᓒᓘᓗ"), version);
					connection.ExecuteCommand(command);
				}
			}
		}

		/// <summary>
		/// Discards version, previous usage and total, so the caller gets only the count and the
		/// updated connection id.
		/// </summary>
		public long GetUsageCount(int licenseId, long usageCount, ref long connectionId)
		{
			long previousUsage = 0;
			long totalUsage = 0;
			byte[] version = new byte[0];
			return GetUsageDetail(licenseId, usageCount, ref connectionId, ref version, ref previousUsage, out totalUsage);
		}

		/// <summary>
		/// The first row of the first result set supplies the count, previous usage and version
		/// bytes, and an optional second result set supplies the total. With no rows the method
		/// returns 0 and totalUsage is 0, while version and previousUsage keep the caller's values.
		/// </summary>
		public long GetUsageDetail(int licenseId, long usageCount, ref long connectionId, ref byte[] version, ref long previousUsage, out long totalUsage)
		{
			long result = 0;
			totalUsage = 0;
			using (ReliableSqlConnection connection = new ReliableSqlConnection(this.ConnectionString, ConnectionSettings.ᐁ(), ConnectionSettings.ᐁ()))
			{
				connection.Open();

				using (SqlCommand command = CreateSessionCommand(StringLookup.ᐁ("ᓍᓋᓘᒗᓕᓒᓌᒾᓙᓍᓊᓝᓎᒯᓎᓊᓝᓞᓛᓎᒾᓜᓊᓐᓎ"), connection))
				{
					// InputOutput lets the procedure replace the caller's id, and the new value is
					// read back after the reader has been disposed.
					SqlParameter connectionParameter = command.Parameters.Add(new SqlParameter(StringLookup.ᐁ("ᒩᓙᒬᓘᓗᓗᓎᓌᓝᓒᓘᓗᒲᓍ"), connectionId) { Direction = ParameterDirection.InputOutput });
					command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒵᓒᓌᓎᓗᓜᓎᒲᓍ"), licenseId);
					command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒾᓜᓊᓐᓎᒬᓘᓞᓗᓝ"), usageCount);
					IDataReader dataReader;
					try
					{
						dataReader = connection.ExecuteCommand<IDataReader>(command);
					}
					catch (Exception error)
					{
						this.HandleCommandError(error, connectionParameter);
						// A bare throw keeps the original stack trace after the handler has seen
						// the error and the parameter.
						throw;
					}

					using (DataReaderWrapper reader = new DataReaderWrapper(dataReader))
					{
						if (reader.Read())
						{
							result = reader.GetInt64ByName(StringLookup.ᐁ("ᒯᓎᓊᓝᓞᓛᓎᒬᓘᓞᓗᓝ"));
							previousUsage = reader.GetInt64ByName(StringLookup.ᐁ("ᒹᓛᓎᓟᓒᓘᓞᓜᒾᓜᓊᓐᓎ"));
							int versionOrdinal = reader.GetOrdinal(StringLookup.ᐁ("ᒿᓎᓛᓜᓒᓘᓗ"));

							object versionValue = reader.GetValue(versionOrdinal);
							version = (byte[])versionValue;
						}

						// If there is no second result set or it has no rows, totalUsage stays 0.
						if (reader.NextResult() && reader.Read())
						{
							totalUsage = reader.GetInt64ByName(StringLookup.ᐁ("ᒯᓎᓊᓝᓞᓛᓎᒬᓘᓞᓗᓝ"));
						}
					}

					// Read only after the reader is disposed, because SqlCommand fills output
					// parameters once the data reader is closed.
					connectionId = (Int64)connectionParameter.Value;
					return result;
				}
			}
		}

		/// <summary>
		/// Sends only the session parameters and the connection id, and its sole result is the
		/// possibly replaced connection id.
		/// </summary>
		public void RefreshSequence(ref long connectionId)
		{
			using (ReliableSqlConnection connection = new ReliableSqlConnection(this.ConnectionString, ConnectionSettings.ᐁ(), ConnectionSettings.ᐁ()))
			{
				connection.Open();
				using (SqlCommand command = CreateSessionCommand(StringLookup.ᐁ("ᓍᓋᓘᒗᓕᓒᓌᒾᓙᓍᓊᓝᓎᒬᓘᓗᓗᓎᓌᓝᓒᓘᓗ"), connection))
				{
					SqlParameter connectionParameter = command.Parameters.Add(new SqlParameter(StringLookup.ᐁ("ᒩᓙᒬᓘᓗᓗᓎᓌᓝᓒᓘᓗᒲᓍ"), connectionId) { Direction = ParameterDirection.InputOutput });
					try
					{
						connection.ExecuteCommand(command);
					}
					catch (Exception error)
					{
						this.HandleCommandError(error, connectionParameter);
						throw;
					}

					connectionId = (Int64)connectionParameter.Value;
				}
			}
		}

		/// <summary>
		/// ReadUsageRows moves to the next result set before reading, so the usage rows for this
		/// connection are taken from the procedure's second result set.
		/// </summary>
		public List<KeyValuePair<int, long>> GetUsageSummary(long connectionId)
		{
			using (ReliableSqlConnection connection = new ReliableSqlConnection(this.ConnectionString, ConnectionSettings.ᐁ(), ConnectionSettings.ᐁ()))
			{
				connection.Open();
				using (SqlCommand command = CreateStoredProcedureCommand(StringLookup.ᐁ("ᓍᓋᓘᒗᓕᓒᓌᒭᓎᓕᓎᓝᓎᒬᓘᓗᓗᓎᓌᓝᓒᓘᓗ"), connection))
				{
					command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒬᓘᓗᓗᓎᓌᓝᓒᓘᓗᒲᓍ"), connectionId);
					command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒭᓎᓙᓕᓘᓢᓖᓎᓗᓝᒽᓢᓙᓎ"), this.ApplicationName);
					using (DataReaderWrapper reader = new DataReaderWrapper(connection.ExecuteCommand<IDataReader>(command)))
					{
						// Returning inside the using blocks still disposes the reader, the command
						// and the connection.
						return ReadUsageRows(reader);
					}
				}
			}
		}

		/// <summary>
		/// Builds its list from session rows and returns each session's ToString text, one entry
		/// per row of the first result set.
		/// </summary>
		public static List<string> GetProductNames(string connectionString, string applicationName)
		{
			using (ReliableSqlConnection connection = new ReliableSqlConnection(connectionString, ConnectionSettings.ᐁ(), ConnectionSettings.ᐁ()))
			{
				connection.Open();
				using (SqlCommand command = CreateStoredProcedureCommand(StringLookup.ᐁ("ᓍᓋᓘᒗᓕᓒᓌᒰᓎᓝᒱᓘᓜᓝᓜ"), connection))
				{
					command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒭᓎᓙᓕᓘᓢᓖᓎᓗᓝᒽᓢᓙᓎ"), applicationName);
					using (DataReaderWrapper reader = new DataReaderWrapper(connection.ExecuteCommand<IDataReader>(command)))
					{
						return ReadSessions(reader).Select(session => session.ToString()).ToList();
					}
				}
			}
		}

		/// <summary>
		/// The expiration is sent as total seconds, so 90 minutes becomes 5400.0. The first result
		/// set is read as sessions and logged as a warning, and the next one is read as usage
		/// pairs.
		/// </summary>
		public static List<KeyValuePair<int, long>> GetUsageSince(string connectionString, TimeSpan expiration, string applicationName)
		{
			using (ReliableSqlConnection connection = new ReliableSqlConnection(connectionString, ConnectionSettings.ᐁ(), ConnectionSettings.ᐁ()))
			{
				connection.Open();
				using (SqlCommand command = CreateStoredProcedureCommand(StringLookup.ᐁ("ᓍᓋᓘᒗᓕᓒᓌᒭᓎᓕᓎᓝᓎᒮᓡᓙᓒᓛᓎᓍᒬᓘᓗᓗᓎᓌᓝᓒᓘᓗᓜ"), connection))
				{
					command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒭᓎᓙᓕᓘᓢᓖᓎᓗᓝᒽᓢᓙᓎ"), applicationName);
					command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒼᓎᓌᓘᓗᓍᓜᒽᓘᒮᓡᓙᓒᓛᓎ"), expiration.TotalSeconds);
					using (DataReaderWrapper reader = new DataReaderWrapper(connection.ExecuteCommand<IDataReader>(command)))
					{
						string expiredSessions = ReadSessions(reader).Aggregate(String.Empty, (text, session) => text + session?.ToString() + Environment.NewLine);
						// With no session rows the aggregate stays empty and nothing is logged.
						if (!String.IsNullOrEmpty(expiredSessions))
						{
							Logger.Log(Logger.LogType.Warning, String.Format(Resources.ᐄ(), Environment.NewLine, expiredSessions));
						}

						// ReadSessions has already consumed the first result set, and
						// ReadUsageRows advances to the following one.
						return ReadUsageRows(reader);
					}
				}
			}
		}

		/// <summary>
		/// Consumes every row of the current result set without advancing to another set. A row
		/// becomes a TimedLicenseSession, with server time, last usage and creation time read as
		/// UTC, when the result set has the column tested by HasColumn, and a plain SALicSession
		/// otherwise.
		/// </summary>
		internal static List<SALicSession> ReadSessions(DataReaderWrapper reader)
		{
			List<SALicSession> sessions = new List<SALicSession>();
			while (reader.Read())
			{
				string machineName = reader.GetStringByName(StringLookup.ᐁ("ᒶᓊᓌᓑᓒᓗᓎ"));
				Int64 sessionId = reader.GetInt64ByName(StringLookup.ᐁ("ᓀᓒᓗᓍᓘᓠᓜᒼᓎᓜᓜᓒᓘᓗᒲᓍ"));
				Int64 instanceId = reader.GetInt64ByName(StringLookup.ᐁ("ᒲᓗᓜᓝᓊᓗᓌᓎ"));
				bool isMerge = reader.GetBooleanByName(StringLookup.ᐁ("ᒲᓜᒶᓎᓛᓐᓎ"));
				string clusterId = reader.GetStringByName(StringLookup.ᐁ("ᒼᓑᓊᓛᓎᓍᒲᓍ"));
				string userId = reader.GetStringByName(StringLookup.ᐁ("ᒾᓜᓎᓛᒲᓍ"));
				if (reader.HasColumn(StringLookup.ᐁ("ᒭᓋᒼᓎᓛᓟᓎᓛᒭᓊᓝᓎᒽᓒᓖᓎ")))
				{
					DateTime serverTime = reader.GetUtcDateTimeByName(StringLookup.ᐁ("ᒭᓋᒼᓎᓛᓟᓎᓛᒭᓊᓝᓎᒽᓒᓖᓎ"));
					DateTime lastUsage = reader.GetUtcDateTimeByName(StringLookup.ᐁ("ᒵᓊᓜᓝᒾᓜᓊᓐᓎ"));
					DateTime creationTime = reader.GetUtcDateTimeByName(StringLookup.ᐁ("ᒬᓛᓎᓊᓝᓒᓘᓗᒽᓒᓖᓎ"));
					sessions.Add(new TimedLicenseSession(serverTime, lastUsage, creationTime, machineName, sessionId, instanceId, isMerge, clusterId, userId));
				}
				else
				{
					sessions.Add(new SALicSession(machineName, sessionId, instanceId, isMerge, clusterId, userId, StringLookup.ᐁ(""), StringLookup.ᐁ("")));
				}
			}

			return sessions;
		}

		/// <summary>
		/// NextResult is always called first, so calling this directly on a fresh reader skips the
		/// first result set. Each row becomes a (license id, count) pair, and duplicate license ids
		/// are kept as separate entries.
		/// </summary>
		internal static List<KeyValuePair<int, long>> ReadUsageRows(DataReaderWrapper reader)
		{
			reader.NextResult();
			List<KeyValuePair<int, long>> rows = new List<KeyValuePair<int, long>>();
			while (reader.Read())
			{
				int licenseId = reader.GetInt32ByName(StringLookup.ᐁ("ᒵᓒᓌᓎᓗᓜᓎᒲᓍ"));
				Int64 usageCount = reader.GetInt64ByName(StringLookup.ᐁ("ᒯᓎᓊᓝᓞᓛᓎᒬᓘᓞᓗᓝ"));
				rows.Add(new KeyValuePair<int, long>(licenseId, usageCount));
			}

			return rows;
		}

		/// <summary>
		/// Only sets the text and type, and callers add the parameters.
		/// </summary>
		private static SqlCommand CreateStoredProcedureCommand(string procedureName, ReliableSqlConnection connection)
		{
			SqlCommand command = connection.CreateCommand();
			command.CommandText = procedureName;
			command.CommandType = CommandType.StoredProcedure;
			return command;
		}

		/// <summary>
		/// Adds the parameters shared by every session-scoped procedure, reading TenantCode,
		/// ApplicationName, ClientVersion and the session field.
		/// </summary>
		private SqlCommand CreateSessionCommand(string procedureName, ReliableSqlConnection connection)
		{
			SqlCommand command = CreateStoredProcedureCommand(procedureName, connection);
			command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒽᓎᓗᓊᓗᓝᒬᓘᓍᓎ"), this.TenantCode);
			command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒭᓎᓙᓕᓘᓢᓖᓎᓗᓝᒽᓢᓙᓎ"), this.ApplicationName);
			command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒭᓎᓋᓞᓐᒷᓊᓖᓎ"), this.ClientVersion);
			command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒶᓊᓌᓑᓒᓗᓎ"), this.session.MachineName);
			command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᓀᓒᓗᓍᓘᓠᓜᒼᓎᓜᓜᓒᓘᓗᒲᓍ"), this.session.SessionID);
			command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒲᓗᓜᓝᓊᓗᓌᓎ"), this.session.InstanceID);
			command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒲᓜᒶᓎᓛᓐᓎ"), this.session.IsMerge);
			// A null cluster id or user is sent as DBNull, because an AddWithValue parameter whose
			// value is null is not sent to the server at all.
			command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒼᓑᓊᓛᓎᓍᒲᓍ"), (object)this.session.ClusterID ?? DBNull.Value);
			command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒾᓜᓎᓛᒲᓍ"), (object)this.session.User ?? DBNull.Value);
			command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒼᓎᓜᓜᓒᓘᓗᒵᓒᓖᓒᓝ"), 2);
			return command;
		}

		/// <summary>
		/// Runs raw query text and returns it followed by the result formatted as an aligned text
		/// table. Values are collected column by column, with each column list starting with its
		/// header name.
		/// </summary>
		private string DumpQuery(string query, int maxRows)
		{
			string output = query + Environment.NewLine;
			try
			{
				using (ReliableSqlConnection connection = new ReliableSqlConnection(this.ConnectionString, ConnectionSettings.ᐁ(), ConnectionSettings.ᐁ()))
				{
					connection.Open();
					using (SqlCommand command = connection.CreateCommand())
					{
						command.CommandText = query;
						command.CommandType = CommandType.Text;
						using (DataReaderWrapper reader = new DataReaderWrapper(connection.ExecuteCommand<IDataReader>(command)))
						{
							Dictionary<int, List<object>> columns = new Dictionary<int, List<object>>();
							for (int columnIndex = 0; columnIndex < reader.FieldCount; columnIndex++)
							{
								List<object> column = new List<object>();
								column.Add(reader.GetName(columnIndex));
								columns.Add(columnIndex, column);
							}

							while (reader.Read())
							{
								for (int fieldIndex = 0; fieldIndex < reader.FieldCount; fieldIndex++)
								{
									columns[fieldIndex].Add(reader.GetValue(fieldIndex));
								}

								// Count includes the header, so the loop stops after maxRows data
								// rows. With maxRows 2 it stops when the count reaches 3, and with
								// maxRows 0 one data row is still read.
								if (columns.Count > 0 && columns[0].Count > maxRows)
								{
									break;
								}
							}

							// Each column's width is its longest value or header text, with null
							// counted as 0. The added 0 gives Max an element even for an empty
							// column.
							List<int> widths = columns.Values.Select(column => column.Select(value => value != null ? value.ToString().Length : 0).Concat(new int[1]).Max()).ToList();
							if (columns.Count > 0)
							{
								for (int rowIndex = 0; rowIndex < columns[0].Count; rowIndex++)
								{
									for (int cellIndex = 0; cellIndex < columns.Count; cellIndex++)
									{
										// The width plus 2 is inserted into a format string that
										// is built anew for every cell.
										string cellFormat = string.Format(StringLookup.ᐁ("ᓤᓤᒙᒕᓤᒙᓦᓦᓦ"), widths[cellIndex] + 2);
										object cell = columns[cellIndex][rowIndex];
										output += string.Format(cellFormat, cell == null ? StringLookup.ᐁ("ᒷᒾᒵᒵ") : cell.ToString());
									}

									output += Environment.NewLine;
								}
							}
						}
					}
				}
			}
			catch (Exception error)
			{
				// Failures are reported in the returned text instead of thrown. The output then
				// holds the query line, plus the formatted table only if the failure came after it
				// was built.
				output += error.Message;
			}

			return output + Environment.NewLine;
		}

		/// <summary>
		/// Only the first row is used. If its id differs from connectionId, the caller's id is
		/// replaced, for example 5 becomes 7, and the defaults are returned. If the ids match and
		/// the stored transaction id equals transactionId, the stored remaining, challenge and
		/// rollover values are returned. In every other case remaining is null, both rollover
		/// outputs are -1, and challenge keeps the caller's value.
		/// </summary>
		public void CheckLicenseUsage(ref long connectionId, long transactionId, out long? remaining, ref int challenge, out int rolloverId, out long rolloverRemaining)
		{
			using (ReliableSqlConnection connection = new ReliableSqlConnection(this.ConnectionString, ConnectionSettings.ᐁ(), ConnectionSettings.ᐁ()))
			{
				connection.Open();
				using (SqlCommand command = CreateSessionCommand(StringLookup.ᐁ("ᓍᓋᓘᒗᓕᓒᓌᒰᓎᓝᒾᓜᓎᒿᓘᓕᓞᓖᓎᒭᓊᓝᓊ"), connection))
				{
					SqlParameter connectionParameter = command.Parameters.Add(new SqlParameter(StringLookup.ᐁ("ᒩᓙᒬᓘᓗᓗᓎᓌᓝᓒᓘᓗᒲᓍ"), connectionId) { Direction = ParameterDirection.InputOutput });
					IDataReader dataReader;
					try
					{
						dataReader = connection.ExecuteCommand<IDataReader>(command);
					}
					catch (Exception error)
					{
						this.HandleCommandError(error, connectionParameter);
						throw;
					}

					using (DataReaderWrapper reader = new DataReaderWrapper(dataReader))
					{
						if (reader.Read())
						{
							long currentId = reader.GetInt64ByName(StringLookup.ᐁ("ᒲᒭ"));
							if (connectionId != currentId)
							{
								connectionId = currentId;
							}
							else
							{
								// The null test comes first, so a row with no stored transaction
								// falls through to the defaults instead of being read as a number.
								if (!reader.IsDBNullByName(StringLookup.ᐁ("ᒾᓜᓎᒿᓘᓕᓞᓖᓎᒽᓛᓊᓗᓜᓊᓌᓝᓒᓘᓗᒲᓍ"))
								&& reader.GetInt64ByName(StringLookup.ᐁ("ᒾᓜᓎᒿᓘᓕᓞᓖᓎᒽᓛᓊᓗᓜᓊᓌᓝᓒᓘᓗᒲᓍ")) == transactionId)
								{
									remaining = reader.GetInt64ByName(StringLookup.ᐁ("ᒾᓜᓎᒿᓘᓕᓞᓖᓎᒻᓎᓖᓊᓒᓗᓒᓗᓐ"));
									challenge = reader.GetInt32ByName(StringLookup.ᐁ("ᒾᓜᓎᒿᓘᓕᓞᓖᓎᒬᓑᓊᓕᓕᓎᓗᓐᓎ"));
									rolloverId = reader.GetInt32ByName(StringLookup.ᐁ("ᒾᓜᓎᒿᓘᓕᓞᓖᓎᒻᓘᓕᓕᓘᓟᓎᓛᒲᓍ"));
									rolloverRemaining = reader.GetInt64ByName(StringLookup.ᐁ("ᒾᓜᓎᒿᓘᓕᓞᓖᓎᒻᓘᓕᓕᓘᓟᓎᓛᒻᓎᓖᓊᓒᓗᓒᓗᓐ"));
									return;
								}
							}
						}

						remaining = null;
						rolloverId = -1;
						rolloverRemaining = -1;
					}
				}
			}
		}

		/// <summary>
		/// Takes the same set of values that CheckLicenseUsage returns and uses a plain
		/// stored-procedure command without session parameters. Its input-only connection parameter
		/// is still passed to HandleCommandError on failure.
		/// </summary>
		public void InsertUsageRecord(long connectionId, long transactionId, long remaining, int challenge, int rolloverId, long rolloverRemaining)
		{
			using (ReliableSqlConnection connection = new ReliableSqlConnection(this.ConnectionString, ConnectionSettings.ᐁ(), ConnectionSettings.ᐁ()))
			{
				connection.Open();
				using (SqlCommand command = CreateStoredProcedureCommand(StringLookup.ᐁ("ᓍᓋᓘᒗᓕᓒᓌᒼᓎᓝᒾᓜᓎᒿᓘᓕᓞᓖᓎᒭᓊᓝᓊ"), connection))
				{
					SqlParameter connectionParameter = command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒬᓘᓗᓗᓎᓌᓝᓒᓘᓗᒲᓍ"), connectionId);
					command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒽᓛᓊᓗᓜᓊᓌᓝᓒᓘᓗᒲᓍ"), transactionId);
					command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒻᓎᓖᓊᓒᓗᓒᓗᓐ"), remaining);
					command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒬᓑᓊᓕᓕᓎᓗᓐᓎ"), challenge);
					command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒻᓘᓕᓕᓘᓟᓎᓛᒲᓍ"), rolloverId);
					command.Parameters.AddWithValue(StringLookup.ᐁ("ᒩᓙᒻᓘᓕᓕᓘᓟᓎᓛᒻᓎᓖᓊᓒᓗᓒᓗᓐ"), rolloverRemaining);
					try
					{
						connection.ExecuteCommand(command);
					}
					catch (Exception error)
					{
						this.HandleCommandError(error, connectionParameter);
						throw;
					}
				}
			}
		}
	}
}
