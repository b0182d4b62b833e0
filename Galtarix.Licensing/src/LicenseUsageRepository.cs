/*
 * Reads and updates per-activation license usage rows in SQL Server, mostly through stored
 * procedures, and turns the returned rows into LicenseUsageDetailCollection objects. Each public
 * operation opens its own ReliableSqlConnection with retry policies. It sends candidate usage
 * lines as DataTable parameters and reads one or more result sets through DataReaderWrapper.
 * ReadLicenseUsageFromReader is the shared decoder: it recomputes available units from the
 * activation's VolumeLicense objects. The volume-use methods then call ValidateUsageChanges on the
 * following result set, and after a transient failure they fall back to a plain read. The static
 * DelayedUsageUpdate flag is shared by every instance: each operation clears it before database
 * work, and reading sets it again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Galtarix.Licensing.Activation.LicenseTypes;
using Galtarix.Licensing.SharedData;
using Galtarix.SAL.Common;
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;

namespace Galtarix.Licensing
{
	internal partial class LicenseUsageRepository
	{
		/// <summary>
		/// Used only to open a fresh connection for every operation; no connection is kept between
		/// calls.
		/// </summary>
		protected readonly string connectionString;

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseUsageRepository"/> class.
		/// </summary>
		/// <param name="connectionString">The connection string.</param>
		public LicenseUsageRepository(string connectionString)
		{
			this.connectionString = connectionString;
		}

		/// <summary>
		/// Gets or sets a value indicating whether license usage was read from the database by the last operation.
		/// </summary>
		public static bool DelayedUsageUpdate { get; protected set; }

		/// <summary>
		/// Returns the <see cref="LicenseUsageDetailCollection"/> for the given <see cref="ActivationContext"/>.
		/// </summary>
		/// <param name="activation">The activation to read usage detail of.</param>
		/// <returns>A collection of <see cref="LicenseUsageDetailData"/>s.</returns>
		public SharedData.LicenseUsageDetailCollection ReadLicenseUsage(ActivationContext activation)
		{
			// An activation without a communication key gets an empty collection and never touches
			// the database.
			if (string.IsNullOrEmpty(activation.CommunicationKey()))
			{
				return new SharedData.LicenseUsageDetailCollection();
			}
			// Only VolumeLicense entries are passed on, so available units are recomputed only for
			// volume licenses; rows for any other license stay at zero units.
			return this.ReadLicenseUsage(activation.SystemActivationId(), activation.Licenses().OfType<VolumeLicense>(), activation.DatabaseServerDateTime());
		}

		/// <summary>
		/// Reads the license usage detail for a given systemActivationId.
		/// </summary>
		/// <param name="systemActivationId">The system activation id.</param>
		/// <param name="volumes">The volumes.</param>
		/// <param name="dbServerDateTime">The date of the database server</param>
		/// <returns>A collection of <see cref="LicenseUsageDetailData"/>s.</returns>
		public virtual SharedData.LicenseUsageDetailCollection ReadLicenseUsage(Guid systemActivationId, IEnumerable<VolumeLicense> volumes, DateTime dbServerDateTime)
		{
			// Cleared before any database work; ReadLicenseUsageFromReader sets it back to true
			// once it starts reading, so a failure in Open or Execute leaves it false.
			LicenseUsageRepository.DelayedUsageUpdate = false;
			// The connection and the command each get their own policy instance built by
			// ConnectionSettings.
			using (var cnn = new ReliableSqlConnection(this.connectionString, ConnectionSettings.CreateRetryPolicy(), ConnectionSettings.CreateRetryPolicy()))
			{
				cnn.Open();
				using (var cmd = cnn.CreateCommand())
				{
					cmd.CommandText = StringLookup.Get("ᓍᓋᓘᒗᓕᓒᓌᒻᓎᓊᓍᒵᓒᓌᒾᓜᓊᓐᓎᒿᒚᒜ");
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒼᓢᓜᓝᓎᓖᒪᓌᓝᓒᓟᓊᓝᓒᓘᓗᒲᓍ"), systemActivationId));
					// Disposed before the command and connection, so the using nesting releases
					// reader, command and connection in that order.
					using (var reader = new DataReaderWrapper(cnn.ExecuteCommand<IDataReader>(cmd)))
					{
						// volumes must not be null, because ToArray throws on null even though
						// ReadLicenseUsageFromReader itself accepts a null array.
						return ReadLicenseUsageFromReader(reader, volumes.ToArray(), dbServerDateTime);
					}
				}
			}
		}

		/// <summary>
		/// Use a shared license on premise.
		/// </summary>
		/// <param name="activation">The activation of this station.</param>
		/// <param name="licenseId">The license id to use.</param>
		/// <param name="usageCount">The usage to add.</param>
		/// <param name="deploymentType">Type of the deployment.</param>
		/// <param name="previousUsageDetails">The previous usage; replaced by the usage returned from the database.</param>
		/// <param name="newTotalUsageCount">The new usage count for the specified license.</param>
		public virtual SharedData.LicenseUsageDetailCollection UseSharedStationOnPremise(ActivationContext activation, int licenseId, long usageCount, string deploymentType, ref List<LicenseCounterState> previousUsageDetails, out long newTotalUsageCount, ref Guid rowVersion)
		{
			var sharedLicenses = activation.Licenses().OfType<StationLicense>().ToList();
			// Candidate lines for licenseId are built from every station license of the activation
			// and sent as a table parameter, so the procedure chooses among them.
			LicenseUsageDetailCollection possibleLines = LicenseUsageDetailData.GetPossibleDetailLines(activation.SystemActivationId(), licenseId, activation.DatabaseServerDateTime(), sharedLicenses);
			LicenseUsageRepository.DelayedUsageUpdate = false;
			var retryPolicy = ConnectionSettings.CreateRetryPolicy();
			// The command policy uses SqlErrorDetectionStrategy with the same retry timing as the
			// connection policy, while connection retries use the detection strategy from
			// ConnectionSettings.
			using (var cnn = new ReliableSqlConnection(this.connectionString, retryPolicy, new RetryPolicy(new SqlErrorDetectionStrategy(), retryPolicy.RetryStrategy)))
			{
				cnn.Open();
				using (var cmd = cnn.CreateCommand())
				{
					cmd.CommandText = StringLookup.Get("ᓍᓋᓘᒗᓕᓒᓌᒾᓙᓍᓊᓝᓎᒾᓜᓊᓐᓎᒭᓎᓝᓊᓒᓕᒼᓝᓊᓝᓒᓘᓗᒸᓗᒹᓛᓎᓖᓀᓒᓝᓑᒽᓎᓛᓖᓜ");
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒼᓢᓜᓝᓎᓖᒪᓌᓝᓒᓟᓊᓝᓒᓘᓗᒲᓍ"), activation.SystemActivationId());
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒪᓌᓝᓒᓟᓊᓝᓒᓘᓗᒲᓍ"), activation.GetActivation().ActivationId);
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒵᓒᓌᓎᓗᓜᓎᒲᓍ"), licenseId);
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒾᓜᓊᓐᓎᒬᓘᓞᓗᓝ"), usageCount);
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒭᓎᓙᓕᓘᓢᓖᓎᓗᓝᒽᓢᓙᓎ"), deploymentType);
					// Kept as a local so its value can be read after execution; SqlClient fills
					// output parameters only once the reader is closed.
					var sqlParameter = cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᒩᓙᒷᓎᓠᒽᓘᓝᓊᓕᒾᓜᓊᓐᓎᒬᓘᓞᓗᓝ"), SqlDbType.BigInt) { Direction = ParameterDirection.Output });
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒹᓘᓜᓜᓒᓋᓕᓎᒵᓒᓗᓎᓜ"), ToDataTable(possibleLines));
					// A null previousUsageDetails still produces an empty table with the full
					// schema, so the procedure always receives this parameter.
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒹᓛᓎᓟᓒᓘᓞᓜᒾᓜᓊᓐᓎᒭᓎᓝᓊᓒᓕ"), ToDataTable(previousUsageDetails));
					try
					{
						SharedData.LicenseUsageDetailCollection result;
						using (var reader = new DataReaderWrapper(cnn.ExecuteCommand<IDataReader>(cmd)))
						{
							// The first result set holds the counter states; they replace the
							// caller's list through the ref parameter, even when the set is empty.
							previousUsageDetails = ReadPreAllocatedUsageFromReader(reader);
							var volumeLicenses = activation.Licenses().OfType<VolumeLicense>().ToArray();
							// Moves to the second result set, which holds the usage lines decoded
							// below.
							reader.NextResult();
							// Passing licenseId makes the decoder throw if the recomputed units
							// for that license are below the stored maximum.
							result = ReadLicenseUsageFromReader(reader, volumeLicenses, activation.DatabaseServerDateTime(), licenseId);
						}
						// Read only after the reader's using block has ended, because before that
						// the output value is not yet available; the cast throws if the procedure
						// left it as DBNull.
						newTotalUsageCount = (long)sqlParameter.Value;
						return result;
					}
					catch (Exception ex)
					{
						// Logs the failure with license and activation context, then rethrows with
						// the original stack trace intact.
						this.LogRetryExceptionInformation(ex, licenseId, activation);
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Use a shared license on cloud.
		/// </summary>
		/// <param name="activation">The activation of this station.</param>
		/// <param name="licenseId">The license id to use.</param>
		/// <param name="usageCount">The usage to add.</param>
		/// <param name="reserveLicense">Reserve license</param>
		/// <param name="reserveUsageCount">Reserve usage count</param>
		public virtual SharedData.LicenseUsageDetailCollection UseSharedStation(ActivationContext activation, int licenseId, long usageCount, StationLicense reserveLicense, long reserveUsageCount)
		{
			// reserveLicense may be null; the reserve parameters below then fall back to 0.
			var possibleReserveLines = LicenseReserveUsageDetailData.GetPossibleReserveDetailLines(activation.SystemActivationId(), activation.DatabaseServerDateTime(), reserveLicense);
			var sharedLicenses = activation.Licenses().OfType<StationLicense>().ToList();
			LicenseUsageDetailCollection possibleLines = LicenseUsageDetailData.GetPossibleDetailLines(activation.SystemActivationId(), licenseId, activation.DatabaseServerDateTime(), sharedLicenses);
			LicenseUsageRepository.DelayedUsageUpdate = false;
			var retryPolicy = ConnectionSettings.CreateRetryPolicy();
			using (var cnn = new ReliableSqlConnection(this.connectionString, retryPolicy, new RetryPolicy(new SqlErrorDetectionStrategy(), retryPolicy.RetryStrategy)))
			{
				cnn.Open();
				using (var cmd = cnn.CreateCommand())
				{
					cmd.CommandText = StringLookup.Get("ᓍᓋᓘᒗᓕᓒᓌᒾᓙᓍᓊᓝᓎᒾᓜᓊᓐᓎᒭᓎᓝᓊᓒᓕᒼᓝᓊᓝᓒᓘᓗᓀᓒᓝᓑᒽᓎᓛᓖᓜ");
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒼᓢᓜᓝᓎᓖᒪᓌᓝᓒᓟᓊᓝᓒᓘᓗᒲᓍ"), activation.SystemActivationId());
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒪᓌᓝᓒᓟᓊᓝᓒᓘᓗᒲᓍ"), activation.GetActivation().ActivationId);
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒵᓒᓌᓎᓗᓜᓎᒲᓍ"), licenseId);
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒾᓜᓊᓐᓎᒬᓘᓞᓗᓝ"), usageCount);
					// A null reserveLicense sends 0 for the reserve id, days and occurrences
					// rather than DBNull.
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒻᓎᓜᓎᓛᓟᓎᒲᓍ"), reserveLicense?.LicenseID ?? 0);
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒻᓎᓜᓎᓛᓟᓎᒾᓜᓊᓐᓎ"), reserveUsageCount);
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒻᓎᓜᓎᓛᓟᓎᒭᓊᓢᓜ"), reserveLicense?.ReserveDays ?? 0);
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒻᓎᓜᓎᓛᓟᓎᒸᓌᓌᓞᓛᓛᓎᓗᓌᓎᓜᒹᓎᓛᓂᓎᓊᓛ"), reserveLicense?.ReserveOccurrencesPerYear ?? 0);
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒹᓘᓜᓜᓒᓋᓕᓎᒵᓒᓗᓎᓜ"), ToDataTable(possibleLines));
					cmd.Parameters.AddWithValue(StringLookup.Get("ᒩᓙᒹᓘᓜᓜᓒᓋᓕᓎᒻᓎᓜᓎᓛᓟᓎᒵᓒᓗᓎᓜ"), ToDataTable(possibleReserveLines));
					try
					{
						using (var reader = new DataReaderWrapper(cnn.ExecuteCommand<IDataReader>(cmd)))
						{
							// The first result set is skipped unread; only the second one, the
							// usage lines, is decoded.
							reader.NextResult();
							var volumeLicenses = activation.Licenses().OfType<VolumeLicense>().ToArray();
							return ReadLicenseUsageFromReader(reader, volumeLicenses, activation.DatabaseServerDateTime(), licenseId);
						}
					}
					catch (Exception ex)
					{
						this.LogRetryExceptionInformation(ex, licenseId, activation);
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Use a volume license or associate rollover license
		/// </summary>
		/// <param name="activation">The activation of this station.</param>
		/// <param name="existingUse">The existing usage if any.</param>
		/// <param name="licenseType">The current license to use the volume on.</param>
		/// <param name="rolloverType">The rollover license to use the volume on.</param>
		/// <param name="usageIncrement">The amount of volume to use.</param>
		/// <returns>A collection of <see cref="LicenseUsageDetailData"/>s.</returns>
		public virtual SharedData.LicenseUsageDetailCollection UseVolumeBeforeTerm(ActivationContext activation, SharedData.LicenseUsageDetailCollection existingUse, VolumeLicense licenseType, VolumeLicense rolloverType, long usageIncrement)
		{
			// Volume licenses are materialised once and reused for both decoding and validation.
			var volumeLicenses = activation.Licenses().OfType<VolumeLicense>().ToArray();

			// Determine what volumes could be used.
			LicenseUsageDetailCollection possibleLines = null;
			// Candidate lines come from the current license first and then from the rollover
			// license; with both null, possibleLines stays null and the early return below is
			// taken.
			if (licenseType != null)
			{
				possibleLines = LicenseUsageDetailData.GetPossibleDetailLines(activation.SystemActivationId(), activation.DatabaseServerDateTime(), licenseType);
			}

			DataTable usageDetailData;
			if (rolloverType != null)
			{
				var rolloverLines = LicenseUsageDetailData.GetPossibleDetailLines(activation.SystemActivationId(), activation.DatabaseServerDateTime(), rolloverType);
				if (possibleLines == null)
				{
					possibleLines = rolloverLines;
				}
				else
				{
					// AddRange extends the collection returned for licenseType, so current-license
					// lines come before rollover lines in the table's order numbers.
					possibleLines.AddRange(rolloverLines);
				}
			}

			// Skip the lines whose existing usage already reached the maximum.
			if (possibleLines != null && existingUse != null)
			{
				// Keeps a candidate when no existing line has its Key or the existing count is
				// below its MaxUsage. Existing 100 against max 100 drops the line; 99 keeps it.
				// SingleOrDefault throws if existingUse holds two lines with the same Key.
				var realPossibleLines = from possibleLine in possibleLines
										let existing = existingUse.SingleOrDefault(x => x.Key == possibleLine.Key)
										where existing == null || existing.UsageCount < possibleLine.MaxUsage
										select possibleLine;
				// The query captured the original collection when it was built, so reassigning the
				// variable before ToList still filters the old lines.
				possibleLines = new SharedData.LicenseUsageDetailCollection();
				possibleLines.AddRange(realPossibleLines.ToList());
			}

			// If there are no posible lines, or nothing to use, skip the DAO stuff
			if (possibleLines == null || !possibleLines.Any() || usageIncrement <= 0)
			{
				return this.ReadLicenseUsage(activation.SystemActivationId(), volumeLicenses, activation.DatabaseServerDateTime());
			}

			// Only the first six columns are sent here; UseVolume sends the full ten-column table.
			usageDetailData = ToBasicDataTable(possibleLines);
			LicenseUsageRepository.DelayedUsageUpdate = false;
			// The scope object feeds two procedure parameters and is told through
			// ValidateCommitted whether the call took effect; it is disposed after the connection.
			using (var exceptionHandler = RetryScopeFactory.Create())
			{
				var retryPolicy = ConnectionSettings.CreateRetryPolicy();
				// Wraps the default detection strategy together with the scope, so the same
				// strategy can later report through HadTransientError whether a transient error
				// occurred.
				var errorDetectionStrategy = new ConditionalErrorDetectionStrategy(retryPolicy.ErrorDetectionStrategy, exceptionHandler);
				RetryPolicy retryStrategy = new RetryPolicy(errorDetectionStrategy, retryPolicy.RetryStrategy);
				// One policy instance governs both connection and command retries, so
				// HadTransientError reflects either kind of failure.
				using (var cnn = new ReliableSqlConnection(this.connectionString, retryStrategy, retryStrategy))
				{
					cnn.Open();
					try
					{
						using (var cmd = cnn.CreateCommand())
						{
							cmd.CommandText = StringLookup.Get("ᓍᓋᓘᒗᓕᓒᓌᒾᓙᓍᓊᓝᓎᒾᓜᓊᓐᓎᒭᓎᓝᓊᓒᓕᒲᓗᓌᓛᓎᓖᓎᓗᓝ");
							cmd.CommandType = CommandType.StoredProcedure;
							cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒼᓢᓜᓝᓎᓖᒪᓌᓝᓒᓟᓊᓝᓒᓘᓗᒲᓍ"), activation.SystemActivationId()));
							// The activation id is sent as an upper-case string, not as a Guid.
							cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒪᓌᓝᓒᓟᓊᓝᓒᓘᓗᒲᓍ"), activation.GetActivation().ActivationId.ToString().ToUpper()));
							cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒹᓘᓜᓜᓒᓋᓕᓎᒵᓒᓗᓎᓜ"), usageDetailData));
							cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒾᓜᓊᓐᓎᒲᓗᓌᓛᓎᓖᓎᓗᓝ"), usageIncrement));
							cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒲᓍ"), exceptionHandler.ConcurrencyExceptionNumber));
							cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒼᓢᓜᓝᓎᓖᒲᓍ"), exceptionHandler.SystemActivationID));
							cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒻᓎᓝᓞᓛᓗᒸᓞᓝᓙᓞᓝ"), false));
							using (var reader = new DataReaderWrapper(cnn.ExecuteCommand<IDataReader>(cmd)))
							{
								// Set as soon as the procedure returns rows, before decoding
								// begins.
								LicenseUsageRepository.DelayedUsageUpdate = true;
								// The current license id is validated; when licenseType is null or
								// not a LicenseType, -1 is passed and no line is checked.
								var result = ReadLicenseUsageFromReader(reader, volumeLicenses, activation.DatabaseServerDateTime(), (licenseType as LicenseType)?.LicenseID ?? -1);
								// Must run after the first result set has been fully read, because
								// it advances the reader to the next one.
								this.ValidateUsageChanges(reader, activation.DatabaseServerDateTime(), volumeLicenses, usageIncrement);
								// The reader is closed before the scope is told the call
								// committed, so all results are consumed first.
								reader.Close();
								exceptionHandler.ValidateCommitted(true);
								return result;
							}
						}
					}
					catch (Exception ex)
					{
						// If licenseType is null, possibleLines could only have come from
						// rolloverType, so rolloverType is set on this path.
						this.LogRetryExceptionInformation(ex, (licenseType as LicenseType)?.LicenseID ?? rolloverType.LicenseID, activation);
						// The scope is told the call committed only when a transient error was
						// seen.
						exceptionHandler.ValidateCommitted(errorDetectionStrategy.HadTransientError());
						if (errorDetectionStrategy.HadTransientError())
						{
							// After a transient error the method returns a fresh read of the
							// stored usage instead of failing; any other error is rethrown.
							return this.ReadLicenseUsage(activation.SystemActivationId(), volumeLicenses, activation.DatabaseServerDateTime());
						}
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Use a volume license or associate rollover license
		/// </summary>
		/// <param name="activation">The activation of this station.</param>
		/// <param name="existingUse">The existing usage if any.</param>
		/// <param name="licenseType">The current license to use the volume on.</param>
		/// <param name="rolloverType">The rollover license to use the volume on.</param>
		/// <param name="usageIncrement">The amount of volume to use.</param>
		/// <returns>A collection of <see cref="LicenseUsageDetailData"/>s.</returns>
		public virtual SharedData.LicenseUsageDetailCollection UseVolume(ActivationContext activation, SharedData.LicenseUsageDetailCollection existingUse, VolumeLicense licenseType, VolumeLicense rolloverType, long usageIncrement)
		{
			// Same flow as UseVolumeBeforeTerm; it differs in the full table, the added SQL
			// transient check and the procedure it calls.
			var volumeLicenses = activation.Licenses().OfType<VolumeLicense>().ToArray();

			// Determine what volumes could be used.
			LicenseUsageDetailCollection possibleLines = null;
			if (licenseType != null)
			{
				possibleLines = LicenseUsageDetailData.GetPossibleDetailLines(activation.SystemActivationId(), activation.DatabaseServerDateTime(), licenseType);
			}

			if (rolloverType != null)
			{
				var rolloverLines = LicenseUsageDetailData.GetPossibleDetailLines(activation.SystemActivationId(), activation.DatabaseServerDateTime(), rolloverType);
				if (possibleLines == null)
				{
					possibleLines = rolloverLines;
				}
				else
				{
					possibleLines.AddRange(rolloverLines);
				}
			}

			// Skip the lines whose existing usage already reached the maximum.
			if (possibleLines != null && existingUse != null)
			{
				// Candidates already at their maximum for the same Key are dropped;
				// SingleOrDefault throws on duplicate keys in existingUse.
				var realPossibleLines = from possibleLine in possibleLines
										let existing = existingUse.SingleOrDefault(x => x.Key == possibleLine.Key)
										where existing == null || existing.UsageCount < possibleLine.MaxUsage
										select possibleLine;
				possibleLines = new SharedData.LicenseUsageDetailCollection();
				possibleLines.AddRange(realPossibleLines.ToList());
			}

			// If there are no posible lines, or nothing to use, skip the DAO stuff
			if (possibleLines == null || !possibleLines.Any() || usageIncrement <= 0)
			{
				return this.ReadLicenseUsage(activation.SystemActivationId(), volumeLicenses, activation.DatabaseServerDateTime());
			}

			// Sends all ten columns; reserve columns hold 0 because these candidates are not
			// reserve lines.
			var usageDetailData = ToDataTable(possibleLines);
			LicenseUsageRepository.DelayedUsageUpdate = false;
			using (var exceptionHandler = RetryScopeFactory.Create())
			{
				var retryPolicy = ConnectionSettings.CreateRetryPolicy();
				// Besides the default detection, SqlErrorDetectionStrategy.IsTransientError also
				// decides which failures count as transient.
				var errorDetectionStrategy = new ConditionalErrorDetectionStrategy(retryPolicy.ErrorDetectionStrategy, exceptionHandler, SqlErrorDetectionStrategy.IsTransientError);
				RetryPolicy retryStrategy = new RetryPolicy(errorDetectionStrategy, retryPolicy.RetryStrategy);
				using (var cnn = new ReliableSqlConnection(this.connectionString, retryStrategy, retryStrategy))
				{
					cnn.Open();
					try
					{
						using (var cmd = cnn.CreateCommand())
						{
							cmd.CommandText = StringLookup.Get("ᓍᓋᓘᒗᓕᓒᓌᒾᓙᓍᓊᓝᓎᒾᓜᓊᓐᓎᒭᓎᓝᓊᓒᓕᒲᓗᓌᓛᓎᓖᓎᓗᓝᓀᓒᓝᓑᒽᓎᓛᓖᓜ");
							cmd.CommandType = CommandType.StoredProcedure;
							cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒼᓢᓜᓝᓎᓖᒪᓌᓝᓒᓟᓊᓝᓒᓘᓗᒲᓍ"), activation.SystemActivationId()));
							cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒪᓌᓝᓒᓟᓊᓝᓒᓘᓗᒲᓍ"), activation.GetActivation().ActivationId.ToString().ToUpper()));
							cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒹᓘᓜᓜᓒᓋᓕᓎᒵᓒᓗᓎᓜ"), usageDetailData));
							cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒾᓜᓊᓐᓎᒲᓗᓌᓛᓎᓖᓎᓗᓝ"), usageIncrement));
							cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒲᓍ"), exceptionHandler.ConcurrencyExceptionNumber));
							cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒼᓢᓜᓝᓎᓖᒲᓍ"), exceptionHandler.SystemActivationID));
							cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒻᓎᓝᓞᓛᓗᒸᓞᓝᓙᓞᓝ"), false));
							using (var reader = new DataReaderWrapper(cnn.ExecuteCommand<IDataReader>(cmd)))
							{
								// Set right after execution; decoding and validation follow the
								// same order as in UseVolumeBeforeTerm.
								LicenseUsageRepository.DelayedUsageUpdate = true;
								var result = ReadLicenseUsageFromReader(reader, volumeLicenses, activation.DatabaseServerDateTime(), (licenseType as LicenseType)?.LicenseID ?? -1);
								this.ValidateUsageChanges(reader, activation.DatabaseServerDateTime(), volumeLicenses, usageIncrement);
								reader.Close();
								exceptionHandler.ValidateCommitted(true);
								return result;
							}
						}
					}
					catch (Exception ex)
					{
						// Logs, records commit state, and then either returns a fresh read after a
						// transient error or rethrows.
						this.LogRetryExceptionInformation(ex, (licenseType as LicenseType)?.LicenseID ?? rolloverType.LicenseID, activation);
						exceptionHandler.ValidateCommitted(errorDetectionStrategy.HadTransientError());
						if (errorDetectionStrategy.HadTransientError())
						{
							return ReadLicenseUsage(activation.SystemActivationId(), volumeLicenses, activation.DatabaseServerDateTime());
						}
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Validates the usage changes returned in the next result set against the volume licenses.
		/// </summary>
		/// <param name="reader">The reader holding the usage changes.</param>
		/// <param name="dbServerDateTime">The date of the database server.</param>
		/// <param name="volumes">The volume licenses of the activation.</param>
		/// <param name="usageIncrement">The amount of volume that was requested.</param>
		protected void ValidateUsageChanges(DataReaderWrapper reader, DateTime dbServerDateTime, VolumeLicense[] volumes, long usageIncrement)
		{
			// A procedure that returns no further result set skips validation entirely.
			if (!reader.NextResult())
			{
				return;
			}

			// Running total of units taken so far, in result-set order; the shortfall check below
			// depends on that order.
			var totalUsed = 0L;
			while (reader.Read())
			{
				var licenseId = reader.GetInt32ByName(StringLookup.Get("ᒵᓒᓌᓎᓗᓜᓎᒲᓍ"));
				var volumeType = reader.GetVolumeTypeByName(StringLookup.Get("ᒿᓘᓕᓞᓖᓎᒽᓢᓙᓎ"));
				var expirationDate = reader.GetNullableUtcDateTimeByName(StringLookup.Get("ᒮᓡᓙᓒᓛᓊᓝᓒᓘᓗᒭᓊᓝᓎ"));
				var actionType = reader.GetStringByName(StringLookup.Get("ᒪᓌᓝᓒᓘᓗᒽᓢᓙᓎ"));
				var maxUsage = reader.GetInt64ByName(StringLookup.Get("ᒶᓊᓡᒾᓜᓊᓐᓎ"));
				// A missing old count is treated as 0.
				var oldUsageCount = reader.GetNullableInt64ByName(StringLookup.Get("ᒸᓕᓍᒾᓜᓊᓐᓎᒬᓘᓞᓗᓝ")).GetValueOrDefault();
				var newUsageCount = reader.GetInt64ByName(StringLookup.Get("ᒷᓎᓠᒾᓜᓊᓐᓎᒬᓘᓞᓗᓝ"));
				var oldPeriod = reader.GetNullableUtcDateTimeByName(StringLookup.Get("ᒸᓕᓍᒹᓎᓛᓒᓘᓍ"));
				var newPeriod = reader.GetNullableUtcDateTimeByName(StringLookup.Get("ᒷᓎᓠᒹᓎᓛᓒᓘᓍ"));
				var startDate = reader.GetNullableUtcDateTimeByName(StringLookup.Get("ᒼᓝᓊᓛᓝᒭᓊᓝᓎ"));
				var endDate = reader.GetNullableUtcDateTimeByName(StringLookup.Get("ᒮᓗᓍᒭᓊᓝᓎ"));

				long used;
				// Nullable comparison, so two null periods count as the same period.
				if (oldPeriod == newPeriod)
				{
					// Same period means the difference is what was taken: old 40 and new 55 give
					// 15; a drop such as 55 to 40 throws.
					used = newUsageCount - oldUsageCount;
					if (used < 0)
					{
						throw new ApplicationException(string.Format(StringLookup.Get("ᒭᓒᓏᓏᓎᓛᓎᓗᓌᓎᒉᓒᓗᒉᓘᓕᓍᒉᓊᓗᓍᒉᓗᓎᓠᒉᓞᓜᓎᒉᓒᓜᒉᓗᓎᓐᓊᓝᓒᓟᓎᒗᒉᓤᒙᓦᒉᒖᒉᓤᒚᓦᒉᒦᒉᓤᒛᓦ"), newUsageCount, oldUsageCount, used));
					}
				}
				else
				{
					// A changed period, such as a periodic reset, counts the whole new count as
					// taken: old 90 and new 5 give 5.
					used = newUsageCount;
				}

				totalUsed += used;
				// A line counts as unchanged when its count and period did not move although it
				// was still below its maximum.
				var unchanged = newUsageCount == oldUsageCount && oldPeriod == newPeriod && newUsageCount < maxUsage;
				// Also throws when a line was left below its maximum while the request was not yet
				// met. With increment 20, old 10, new 15 and max 50, used is 5, 15 < 50 and 5 <
				// 20, so it throws.
				if (unchanged || (used + oldUsageCount < maxUsage && totalUsed < usageIncrement))
				{
					throw new ApplicationException(string.Format(StringLookup.Get("ᒼᓑᓘᓞᓕᓍᒉᓑᓊᓟᓎᒉᓞᓜᓎᓍᒉᓟᓘᓕᓞᓖᓎᒗᒉᓤᒙᓦᒉᒸᓕᓍᒣᒉᓤᒚᒣᓢᓢᓢᓢᒶᒶᓍᓍᓦᒉᓤᒛᓦᒉᒷᓎᓠᒣᒉᓤᒜᒣᓢᓢᓢᓢᒶᒶᓍᓍᓦᒉᓤᒝᓦ"), actionType, oldPeriod, oldUsageCount, newPeriod, newUsageCount));
				}

				// Every returned line must belong to a volume license of the activation; an
				// unknown id throws.
				var volume = volumes.FirstOrDefault(x => ((LicenseType)x).LicenseID == licenseId);
				if (volume == null)
				{
					throw new ArgumentOutOfRangeException(StringLookup.Get("ᓕᓒᓌᓎᓗᓜᓎᒲᓍ"), licenseId, StringLookup.Get("ᒯᓘᓞᓗᓍᒉᓞᓜᓊᓐᓎᒉᓏᓘᓛᒉᓊᒉᓕᓒᓌᓎᓗᓜᓎᒉᓗᓘᓝᒉᓒᓗᒉᓝᓑᓎᒉᓊᓌᓝᓒᓟᓊᓝᓒᓘᓗᒉᓌᓘᓍᓎᒗ"));
				}

				switch (volumeType)
				{
					case SharedData.VolumeType.Absolute:
						// Absolute lines must have no expiration date, a maximum equal to
						// AbsoluteVolumeMax and no old or new period.
						if (expirationDate.HasValue)
						{
							throw new ArgumentOutOfRangeException(StringLookup.Get("ᒮᓡᓙᓒᓛᓊᓝᓒᓘᓗᒭᓊᓝᓎ"), expirationDate, StringLookup.Get("ᒪᓋᓜᓘᓕᓞᓝᓎᒉᓟᓘᓕᓞᓖᓎᒉᓜᓑᓘᓞᓕᓍᒉᓗᓘᓝᒉᓑᓊᓟᓎᒉᓊᓗᒉᓎᓡᓙᓒᓛᓊᓝᓒᓘᓗᒉᓍᓊᓝᓎᒗ"));
						}

						if (maxUsage != volume.AbsoluteVolumeMax)
						{
							throw new ArgumentOutOfRangeException(StringLookup.Get("ᒶᓊᓡᒾᓜᓊᓐᓎ"), maxUsage, string.Format(StringLookup.Get("ᒪᓋᓜᓘᓕᓞᓝᓎᒉᓟᓘᓕᓞᓖᓎᒉᓖᓊᓡᒉᓜᓑᓘᓞᓕᓍᒉᓋᓎᒉᓤᒙᓦ"), volume.AbsoluteVolumeMax));
						}

						if (oldPeriod.HasValue)
						{
							throw new ArgumentOutOfRangeException(StringLookup.Get("ᒸᓕᓍᒹᓎᓛᓒᓘᓍ"), oldPeriod, StringLookup.Get("ᒪᓋᓜᓘᓕᓞᓝᓎᒉᓟᓘᓕᓞᓖᓎᒉᓜᓑᓘᓞᓕᓍᒉᓗᓘᓝᒉᓑᓊᓟᓎᒉᓊᓗᒉᒸᓕᓍᒹᓎᓛᓒᓘᓍᒗ"));
						}

						if (newPeriod.HasValue)
						{
							throw new ArgumentOutOfRangeException(StringLookup.Get("ᒷᓎᓠᒹᓎᓛᓒᓘᓍ"), newPeriod, StringLookup.Get("ᒪᓋᓜᓘᓕᓞᓝᓎᒉᓟᓘᓕᓞᓖᓎᒉᓜᓑᓘᓞᓕᓍᒉᓗᓘᓝᒉᓑᓊᓟᓎᒉᓊᒉᒷᓎᓠᒹᓎᓛᓒᓘᓍᒗ"));
						}

						break;

					case SharedData.VolumeType.Periodic:
						// Periodic lines must carry an expiration date, match PeriodicVolumeMax
						// and report the period start computed for the database server time.
						if (!expirationDate.HasValue)
						{
							throw new ArgumentOutOfRangeException(StringLookup.Get("ᒮᓡᓙᓒᓛᓊᓝᓒᓘᓗᒭᓊᓝᓎ"), expirationDate, StringLookup.Get("ᒹᓎᓛᓒᓘᓍᓒᓌᒉᓟᓘᓕᓞᓖᓎᒉᓜᓑᓘᓞᓕᓍᒉᓑᓊᓟᓎᒉᓊᓗᒉᓎᓡᓙᓒᓛᓊᓝᓒᓘᓗᒉᓍᓊᓝᓎᒗ"));
						}

						if (maxUsage != volume.PeriodicVolumeMax)
						{
							throw new ArgumentOutOfRangeException(StringLookup.Get("ᒶᓊᓡᒾᓜᓊᓐᓎ"), maxUsage, string.Format(StringLookup.Get("ᒹᓎᓛᓒᓘᓍᓒᓌᒉᓟᓘᓕᓞᓖᓎᒉᓖᓊᓡᒉᓜᓑᓘᓞᓕᓍᒉᓋᓎᒉᓤᒙᓦ"), volume.PeriodicVolumeMax));
						}

						if (!newPeriod.HasValue || newPeriod != volume.PeriodStart(dbServerDateTime))
						{
							throw new ArgumentOutOfRangeException(StringLookup.Get("ᒷᓎᓠᒹᓎᓛᓒᓘᓍ"), newPeriod, string.Format(StringLookup.Get("ᒹᓎᓛᓒᓘᓍᓒᓌᒉᓟᓘᓕᓞᓖᓎᒉᓜᓑᓘᓞᓕᓍᒉᓑᓊᓟᓎᒉᒷᓎᓠᒹᓎᓛᓒᓘᓍᒉᒦᒉᓤᒙᓦᒗ"), volume.PeriodStart(dbServerDateTime)));
						}

						break;

					case SharedData.VolumeType.Expiring:
						// Expiring lines must carry an expiration date, match the maximum of their
						// term, be zero once expired and have no periods.
						if (!expirationDate.HasValue)
						{
							throw new ArgumentOutOfRangeException(StringLookup.Get("ᒮᓡᓙᓒᓛᓊᓝᓒᓘᓗᒭᓊᓝᓎ"), expirationDate, StringLookup.Get("ᒮᓡᓙᓒᓛᓒᓗᓐᒉᓟᓘᓕᓞᓖᓎᒉᓖᓞᓜᓝᒉᓑᓊᓟᓎᒉᓊᓗᒉᓎᓡᓙᓒᓛᓊᓝᓒᓘᓗᒉᓍᓊᓝᓎᒗ"));
						}

						// The usage max of the active term that matches this usage line
						var termMax = volume.GetActiveTermLicenses(dbServerDateTime).FirstOrDefault(term => (!startDate.HasValue || term.StartDate == startDate) && term.EndDate == endDate)?.MaxUnits ?? 0;
						if (maxUsage != termMax)
						{
							throw new ArgumentOutOfRangeException(StringLookup.Get("ᒶᓊᓡᒾᓜᓊᓐᓎ"), maxUsage, string.Format(StringLookup.Get("ᒪᓋᓜᓘᓕᓞᓝᓎᒉᓟᓘᓕᓞᓖᓎᒉᓖᓊᓡᒉᓜᓑᓘᓞᓕᓍᒉᓋᓎᒉᓤᒙᓦ"), termMax));
						}

						// An expiring volume that is expired can never be worth anything
						if (DateUtility.IsExpired(expirationDate, dbServerDateTime) && newUsageCount != 0)
						{
							throw new ArgumentOutOfRangeException(StringLookup.Get("ᒷᓎᓠᒾᓜᓊᓐᓎᒬᓘᓞᓗᓝ"), newUsageCount, StringLookup.Get("ᒾᓙᓍᓊᓝᓎᓍᒉᓞᓜᓊᓐᓎᒉᓘᓗᒉᓊᓗᒉᓎᓡᓙᓒᓛᓎᓍᒉᓟᓘᓕᓞᓖᓎᒉᓜᓑᓘᓞᓕᓍᒉᓋᓎᒉᒙ"));
						}

						if (oldPeriod.HasValue)
						{
							throw new ArgumentOutOfRangeException(StringLookup.Get("ᒸᓕᓍᒹᓎᓛᓒᓘᓍ"), oldPeriod, StringLookup.Get("ᒮᓡᓙᓒᓛᓒᓗᓐᒉᓟᓘᓕᓞᓖᓎᒉᓜᓑᓘᓞᓕᓍᒉᓗᓘᓝᒉᓑᓊᓟᓎᒉᓊᓗᒉᒸᓕᓍᒹᓎᓛᓒᓘᓍᒗ"));
						}

						if (newPeriod.HasValue)
						{
							throw new ArgumentOutOfRangeException(StringLookup.Get("ᒷᓎᓠᒹᓎᓛᓒᓘᓍ"), newPeriod, StringLookup.Get("ᒮᓡᓙᓒᓛᓒᓗᓐᒉᓟᓘᓕᓞᓖᓎᒉᓜᓑᓘᓞᓕᓍᒉᓗᓘᓝᒉᓑᓊᓟᓎᒉᓊᒉᒷᓎᓠᒹᓎᓛᓒᓘᓍᒗ"));
						}

						break;

					default:
						// Any other volume type, such as a station type, is rejected.
						throw new ArgumentOutOfRangeException(StringLookup.Get("ᒿᓘᓕᓞᓖᓎᒽᓢᓙᓎ"), volumeType, string.Empty);
				}
			}
		}

		/// <summary>
		/// Converts a <see cref="LicenseUsageDetailCollection"/> to a <see cref="DataTable"/>.
		/// </summary>
		/// <param name="licenseUsageDetails">The license usage details.</param>
		/// <returns>A hydrated <see cref="DataTable"/>.</returns>
		internal static DataTable ToDataTable(IEnumerable<SharedData.LicenseUsageDetailData> licenseUsageDetails)
		{
			// Column order matters, because SQL Server maps a DataTable table-valued parameter by
			// position, not by name.
			var licenseUsageDetailsTable = new DataTable();
			licenseUsageDetailsTable.Columns.Add(StringLookup.Get("ᒸᓛᓍᓎᓛᒷᓞᓖ"), typeof(int));
			licenseUsageDetailsTable.Columns.Add(StringLookup.Get("ᒵᓒᓌᓎᓗᓜᓎᒲᓍ"), typeof(int));
			licenseUsageDetailsTable.Columns.Add(StringLookup.Get("ᒿᓘᓕᓞᓖᓎᒽᓢᓙᓎ"), typeof(int));
			licenseUsageDetailsTable.Columns.Add(StringLookup.Get("ᒮᓡᓙᓒᓛᓊᓝᓒᓘᓗᒭᓊᓝᓎ"), typeof(DateTime));
			licenseUsageDetailsTable.Columns.Add(StringLookup.Get("ᒶᓊᓡᒾᓜᓊᓐᓎ"), typeof(long));
			licenseUsageDetailsTable.Columns.Add(StringLookup.Get("ᒹᓎᓛᓒᓘᓍᒽᓒᓖᓎ"), typeof(int));
			licenseUsageDetailsTable.Columns.Add(StringLookup.Get("ᒼᓝᓊᓛᓝᒭᓊᓝᓎ"), typeof(DateTime));
			licenseUsageDetailsTable.Columns.Add(StringLookup.Get("ᒮᓗᓍᒭᓊᓝᓎ"), typeof(DateTime));
			licenseUsageDetailsTable.Columns.Add(StringLookup.Get("ᒻᓎᓜᓎᓛᓟᓎᒸᓌᓌᓞᓛᓛᓎᓗᓌᓎᓜᒹᓎᓛᒽᓎᓛᓖ"), typeof(int));
			licenseUsageDetailsTable.Columns.Add(StringLookup.Get("ᒻᓎᓜᓎᓛᓟᓎᒭᓊᓢᓜ"), typeof(int));
			// Order numbers start at 0 and follow the enumeration order of the input.
			var x = 0;
			foreach (var detail in licenseUsageDetails)
			{
				DataRow dr = licenseUsageDetailsTable.NewRow();
				dr[StringLookup.Get("ᒸᓛᓍᓎᓛᒷᓞᓖ")] = x++;
				dr[StringLookup.Get("ᒵᓒᓌᓎᓗᓜᓎᒲᓍ")] = detail.LicenseId;
				dr[StringLookup.Get("ᒿᓘᓕᓞᓖᓎᒽᓢᓙᓎ")] = detail.VolumeType;
				// Missing dates are written as DBNull, because a DataRow cannot hold a null
				// DateTime.
				dr[StringLookup.Get("ᒮᓡᓙᓒᓛᓊᓝᓒᓘᓗᒭᓊᓝᓎ")] = detail.ExpirationDate.HasValue ? detail.ExpirationDate.Value : (object)DBNull.Value;
				dr[StringLookup.Get("ᒶᓊᓡᒾᓜᓊᓐᓎ")] = detail.MaxUsage;
				dr[StringLookup.Get("ᒹᓎᓛᓒᓘᓍᒽᓒᓖᓎ")] = detail.PeriodTime;
				dr[StringLookup.Get("ᒼᓝᓊᓛᓝᒭᓊᓝᓎ")] = detail.StartDate.HasValue ? detail.StartDate.Value : (object)DBNull.Value;
				dr[StringLookup.Get("ᒮᓗᓍᒭᓊᓝᓎ")] = detail.EndDate.HasValue ? detail.EndDate.Value : (object)DBNull.Value;
				var reserved = detail as LicenseReserveUsageDetailData;
				if (reserved != null)
				{
					// Reserve lines carry their occurrences and days; every other line gets 0 in
					// both columns.
					dr[StringLookup.Get("ᒻᓎᓜᓎᓛᓟᓎᒸᓌᓌᓞᓛᓛᓎᓗᓌᓎᓜᒹᓎᓛᒽᓎᓛᓖ")] = reserved.ReserveOccurrencesPerTerm;
					dr[StringLookup.Get("ᒻᓎᓜᓎᓛᓟᓎᒭᓊᓢᓜ")] = reserved.ReserveDays;
				}
				else
				{
					dr[StringLookup.Get("ᒻᓎᓜᓎᓛᓟᓎᒸᓌᓌᓞᓛᓛᓎᓗᓌᓎᓜᒹᓎᓛᒽᓎᓛᓖ")] = 0;
					dr[StringLookup.Get("ᒻᓎᓜᓎᓛᓟᓎᒭᓊᓢᓜ")] = 0;
				}

				licenseUsageDetailsTable.Rows.Add(dr);
			}
			return licenseUsageDetailsTable;
		}

		/// <summary>
		/// Converts a <see cref="LicenseUsageDetailCollection"/> to a <see cref="DataTable"/> without the term and reserve columns.
		/// </summary>
		/// <param name="licenseUsageDetails">The license usage details.</param>
		/// <returns>A hydrated <see cref="DataTable"/>.</returns>
		private static DataTable ToBasicDataTable(IEnumerable<SharedData.LicenseUsageDetailData> licenseUsageDetails)
		{
			// Same first six columns and row numbering as ToDataTable, without the start, end and
			// reserve columns.
			var licenseUsageDetailsTable = new DataTable();
			licenseUsageDetailsTable.Columns.Add(StringLookup.Get("ᒸᓛᓍᓎᓛᒷᓞᓖ"), typeof(int));
			licenseUsageDetailsTable.Columns.Add(StringLookup.Get("ᒵᓒᓌᓎᓗᓜᓎᒲᓍ"), typeof(int));
			licenseUsageDetailsTable.Columns.Add(StringLookup.Get("ᒿᓘᓕᓞᓖᓎᒽᓢᓙᓎ"), typeof(int));
			licenseUsageDetailsTable.Columns.Add(StringLookup.Get("ᒮᓡᓙᓒᓛᓊᓝᓒᓘᓗᒭᓊᓝᓎ"), typeof(DateTime));
			licenseUsageDetailsTable.Columns.Add(StringLookup.Get("ᒶᓊᓡᒾᓜᓊᓐᓎ"), typeof(long));
			licenseUsageDetailsTable.Columns.Add(StringLookup.Get("ᒹᓎᓛᓒᓘᓍᒽᓒᓖᓎ"), typeof(int));
			var x = 0;
			foreach (var detail in licenseUsageDetails)
			{
				var dr = licenseUsageDetailsTable.NewRow();
				dr[StringLookup.Get("ᒸᓛᓍᓎᓛᒷᓞᓖ")] = x++;
				dr[StringLookup.Get("ᒵᓒᓌᓎᓗᓜᓎᒲᓍ")] = detail.LicenseId;
				dr[StringLookup.Get("ᒿᓘᓕᓞᓖᓎᒽᓢᓙᓎ")] = detail.VolumeType;
				dr[StringLookup.Get("ᒮᓡᓙᓒᓛᓊᓝᓒᓘᓗᒭᓊᓝᓎ")] = detail.ExpirationDate.HasValue ? detail.ExpirationDate.Value : (object)DBNull.Value;
				dr[StringLookup.Get("ᒶᓊᓡᒾᓜᓊᓐᓎ")] = detail.MaxUsage;
				dr[StringLookup.Get("ᒹᓎᓛᓒᓘᓍᒽᓒᓖᓎ")] = detail.PeriodTime;
				licenseUsageDetailsTable.Rows.Add(dr);
			}
			return licenseUsageDetailsTable;
		}

		/// <summary>
		/// Converts a <see cref="List{LicenseCounterState}"/> to a <see cref="DataTable"/>.
		/// </summary>
		/// <param name="previousUsageDetails">The previous usage details.</param>
		/// <returns>A hydrated <see cref="DataTable"/>.</returns>
		private static DataTable ToDataTable(IEnumerable<LicenseCounterState> previousUsageDetails)
		{
			// Four columns filled from Slot, Limit, Current and Key.
			var previousUsageDetailsTable = new DataTable();
			previousUsageDetailsTable.Columns.Add(StringLookup.Get("ᒵᓒᓌᓎᓗᓜᓎᒲᓍ"), typeof(int));
			previousUsageDetailsTable.Columns.Add(StringLookup.Get("ᒾᓜᓊᓐᓎ"), typeof(long));
			previousUsageDetailsTable.Columns.Add(StringLookup.Get("ᒻᓎᓚᓞᓎᓜᓝᓎᓍᒾᓜᓊᓐᓎ"), typeof(long));
			previousUsageDetailsTable.Columns.Add(StringLookup.Get("ᒻᓘᓠᒿᓎᓛᓜᓒᓘᓗ"), typeof(Guid));
			// A null list yields an empty table that still has the schema.
			if (previousUsageDetails != null)
			{
				foreach (var use in previousUsageDetails)
				{
					var dr = previousUsageDetailsTable.NewRow();
					dr[StringLookup.Get("ᒵᓒᓌᓎᓗᓜᓎᒲᓍ")] = use.Slot;
					dr[StringLookup.Get("ᒾᓜᓊᓐᓎ")] = use.Limit;
					dr[StringLookup.Get("ᒻᓎᓚᓞᓎᓜᓝᓎᓍᒾᓜᓊᓐᓎ")] = use.Current;
					dr[StringLookup.Get("ᒻᓘᓠᒿᓎᓛᓜᓒᓘᓗ")] = use.Key;
					previousUsageDetailsTable.Rows.Add(dr);
				}
			}
			return previousUsageDetailsTable;
		}

		/// <summary>
		/// Read a list of counter states from a <see cref="DataReaderWrapper"/> object.
		/// </summary>
		/// <param name="reader">The reader to get the list from.</param>
		/// <returns>A <see cref="List{LicenseCounterState}"/> object.</returns>
		internal static List<LicenseCounterState> ReadPreAllocatedUsageFromReader(DataReaderWrapper reader)
		{
			// Reads only the current result set to its end and does not advance the reader; the
			// caller calls NextResult afterwards.
			var result = new List<LicenseCounterState>();
			while (reader.Read())
			{
				var licenseId = reader.GetInt32ByName(StringLookup.Get("ᒵᓒᓌᓎᓗᓜᓎᒲᓍ"));
				var previoususageCount = reader.GetInt64ByName(StringLookup.Get("ᒹᓛᓎᓟᓒᓘᓞᓜᒾᓜᓊᓐᓎᒬᓘᓞᓗᓝ"));
				var usageCount = reader.GetInt64ByName(StringLookup.Get("ᒹᓛᓎᓟᓒᓘᓞᓜᒻᓎᓚᓞᓎᓜᓝᓎᓍᒾᓜᓊᓐᓎ"));
				var rowVersion = reader.GetGuidByName(StringLookup.Get("ᒷᓎᓠᒻᓘᓠᒿᓎᓛᓜᓒᓘᓗ"));

				var usage = new LicenseCounterState();

				// previoususageCount goes into Limit, usageCount into Current and rowVersion into
				// Key; ToDataTable writes these back in the same slots.
				usage.Slot = licenseId;
				usage.Current = usageCount;
				usage.Limit = previoususageCount;
				usage.Key = rowVersion;
				result.Add(usage);
			}
			return result;
		}

		/// <summary>
		/// Reads the license usage detail for a given systemActivationId from a <see cref="DataReaderWrapper"/> object.
		/// </summary>
		/// <param name="reader">The reader to get the data from.</param>
		/// <param name="volumes">The volume licenses of the activation.</param>
		/// <param name="dbServerDateTime">The date of the database server</param>
		/// <param name="licenseIdToValidate">The license to validate</param>
		/// <returns>A collection of <see cref="LicenseUsageDetailData"/>s.</returns>
		internal static SharedData.LicenseUsageDetailCollection ReadLicenseUsageFromReader(DataReaderWrapper reader, VolumeLicense[] volumes, DateTime dbServerDateTime, int licenseIdToValidate = -1)
		{
			// Marks usage as read even before any row arrives, so an empty result set still sets
			// the flag.
			LicenseUsageRepository.DelayedUsageUpdate = true;
			var result = new SharedData.LicenseUsageDetailCollection();
			while (reader.Read())
			{
				var systemActivationId = reader.GetGuidByName(StringLookup.Get("ᒲᒭ"));
				var activationId = reader.GetGuidByName(StringLookup.Get("ᒼᓢᓜᓝᓎᓖᒪᓌᓝᓒᓟᓊᓝᓒᓘᓗᒲᓍ"));
				var licenseId = reader.GetInt32ByName(StringLookup.Get("ᒵᓒᓌᓎᓗᓜᓎᒲᓍ"));
				var type = reader.GetVolumeTypeByName(StringLookup.Get("ᓟᓘᓕᓞᓖᓎᒽᓢᓙᓎ"));
				var expirationDate = reader.GetNullableUtcDateTimeByName(StringLookup.Get("ᒮᓡᓙᓒᓛᓊᓝᓒᓘᓗᒭᓊᓝᓎ"));
				var startDate = reader.GetNullableUtcDateTimeByName(StringLookup.Get("ᒼᓝᓊᓛᓝᒭᓊᓝᓎ"));
				var endDate = reader.GetNullableUtcDateTimeByName(StringLookup.Get("ᒮᓗᓍᒭᓊᓝᓎ"));
				// The maximum comes from the stored row; usageCount below is recomputed from the
				// license instead of being read.
				var maxUsage = reader.GetInt64ByName(StringLookup.Get("ᒾᓜᓊᓐᓎᒬᓘᓞᓗᓝ"));
				var lastResetDate = reader.GetNullableUtcDateTimeByName(StringLookup.Get("ᒹᓎᓛᓒᓘᓍᒼᓝᓊᓛᓝ"));
				// Only periodic lines get a period kind, and that default is replaced when the
				// matching license is found.
				var periodenum = type == SharedData.VolumeType.Periodic ? VolumeLicense.PeriodEnum.NumPeriod : VolumeLicense.PeriodEnum.NA;
				var usageCount = 0L;

				if (volumes != null)
				{
					// SingleOrDefault throws if two volume licenses share a LicenseID.
					var volumeLicense = volumes.SingleOrDefault(x => ((LicenseType)x).LicenseID == licenseId);
					if (volumeLicense != null)
					{
						switch (type)
						{
							case SharedData.VolumeType.Absolute:
								// Negative license maxima are clamped to 0.
								usageCount = Math.Max(0, volumeLicense.AbsoluteVolumeMax);
								break;

							case SharedData.VolumeType.Periodic:
								usageCount = Math.Max(0, volumeLicense.PeriodicVolumeMax);
								// For periodic lines the reset date, period kind and expiration
								// are taken from the license at the database server time,
								// overriding the stored values.
								lastResetDate = volumeLicense.PeriodStart(dbServerDateTime);
								periodenum = volumeLicense.PeriodicVolumeTime;
								expirationDate = volumeLicense.PeriodExpiration(dbServerDateTime);
								break;

							case SharedData.VolumeType.Expiring:

								// If it's expired we get no available units.
								if (DateUtility.IsExpired(expirationDate, dbServerDateTime))
								{
									// An expired line reports zero available units and a zero
									// maximum.
									usageCount = 0;
									maxUsage = 0;
								}
								else
								{
									// Check if we still have any available
									usageCount = volumeLicense?.GetExpirableAmount(startDate, expirationDate.Value, dbServerDateTime) ?? 0;
								}

								break;
						}

						// Only the license being validated is checked: stored max 120 against
						// recomputed 100 throws. The default -1 matches no line unless a row
						// carries that id.
						if (licenseIdToValidate == licenseId && usageCount < maxUsage)
						{
							throw new ApplicationException(string.Format(StringLookup.Get("ᒼᓝᓘᓛᓎᓍᒉᓞᓜᓊᓐᓎᒉᒑᓤᒙᓦᒒᒉᓏᓘᓛᒉᓕᓒᓌᓎᓗᓜᓎᒉᒲᒭᒉᓤᒚᓦᒉᓠᓎᓗᓝᒉᓊᓋᓘᓟᓎᒉᓝᓑᓎᒉᓜᓙᓎᓌᓒᓏᓒᓎᓍᒉᓖᓊᓡᒉᒑᓤᒛᓦᒒᒗ"), maxUsage, licenseId, usageCount));
						}
					}
				}

				// Read as non-nullable, so this column must be present on every row.
				var lastMajorOrMinorVersionDate = reader.GetUtcDateTimeByName(StringLookup.Get("ᒾᓙᓍᓊᓝᓎᓍ"));
				var rowVersion = reader.GetGuidByName(StringLookup.Get("ᒿᓎᓛᓜᓒᓘᓗ"));
				var usageDetail = new SharedData.LicenseUsageDetailData(systemActivationId, activationId, licenseId, type, expirationDate, maxUsage, lastResetDate, lastMajorOrMinorVersionDate, rowVersion, usageCount, periodenum, startDate, endDate);
				result.Add(usageDetail);
			}
			return result;
		}

		/// <summary>
		/// Updates the volume usage in the database.
		/// </summary>
		/// <param name="cmd">The command</param>
		/// <param name="systemActivationId">The system activation id.</param>
		/// <param name="volumeLicenses">The volume licenses to calculate expirable with.</param>
		/// <param name="dbServerDateTime">The time on the database server</param>
		internal void WriteLicenseUsage(DbCommand cmd, Guid systemActivationId, IEnumerable<VolumeLicense> volumeLicenses, DateTime dbServerDateTime)
		{
			// An array is reused as is; any other sequence is copied once.
			var volumeLicenseArray = volumeLicenses as VolumeLicense[] ?? volumeLicenses.ToArray();
			// The current lines are read through this repository's own connection, separate from
			// the connection used by cmd.
			var usage = this.ReadLicenseUsage(systemActivationId, volumeLicenseArray, dbServerDateTime);
			cmd.CommandType = CommandType.Text;
			// The text and type are set once; UpdateUsageValues only swaps the parameters for each
			// line.
			cmd.CommandText = StringLookup.Get("ᒾᒹᒭᒪᒽᒮᒉᓍᓋᓘᒗᒵᓒᓌᒾᓜᓊᓐᓎᒭᓎᓝᓊᓒᓕᒉᒼᒮᒽᒉᒾᓜᓊᓐᓎᒬᓘᓞᓗᓝᒉᒦᒉᒩᓙᒾᓜᓊᓐᓎᒶᓊᓡᒕᒉᒾᓙᓍᓊᓝᓎᓍᒉᒦᒉᒼᓂᒼᒾᒽᒬᒭᒪᒽᒮᒽᒲᒶᒮᒑᒒᒉᓀᒱᒮᒻᒮᒉᒼᓢᓜᓝᓎᓖᒪᓌᓝᓒᓟᓊᓝᓒᓘᓗᒲᓍᒉᒦᒉᒩᓙᒼᓢᓜᓝᓎᓖᒪᓌᓝᓒᓟᓊᓝᓒᓘᓗᒲᓍᒉᒪᒷᒭᒉᒵᓒᓌᓎᓗᓜᓎᒲᓍᒉᒦᒉᒩᓙᒵᓒᓌᓎᓗᓜᓎᒲᓍᒉᒪᒷᒭᒉᒑᒑᒿᓘᓕᓞᓖᓎᒽᓢᓙᓎᒉᒥᒧᒉᒜᒉᒪᒷᒭᒉᒿᓘᓕᓞᓖᓎᒽᓢᓙᓎᒉᒦᒉᒩᓙᒿᓘᓕᓞᓖᓎᒽᓢᓙᓎᒒᒉᒸᒻᒉᒑᒿᓘᓕᓞᓖᓎᒽᓢᓙᓎᒉᒦᒉᒜᒉᒪᒷᒭᒉᒮᓡᓙᓒᓛᓊᓝᓒᓘᓗᒭᓊᓝᓎᒉᒦᒉᒩᓙᒮᓡᓙᓒᓛᓊᓝᓒᓘᓗᒭᓊᓝᓎᒒᒒᒪᒷᒭᒉᒾᓜᓊᓐᓎᒬᓘᓞᓗᓝᒉᒧᒉᒩᓙᒾᓜᓊᓐᓎᒶᓊᓡ");
			foreach (var usageLine in usage)
			{
				var licenseType = volumeLicenseArray.FirstOrDefault(x => ((LicenseType)x).LicenseID == usageLine.LicenseId);
				long max = 0;
				DateTime? expirationDate = null;
				switch (usageLine.VolumeType)
				{
					case SharedData.VolumeType.Periodic:
						// Periodic and absolute maxima fall back to 0 when the license is missing
						// or its maximum is not positive.
						max = (licenseType != null) && (licenseType.PeriodicVolumeMax > 0) ? licenseType.PeriodicVolumeMax : 0;
						break;

					case SharedData.VolumeType.Absolute:
						max = (licenseType != null) && (licenseType.AbsoluteVolumeMax > 0) ? licenseType.AbsoluteVolumeMax : 0;
						break;

					case SharedData.VolumeType.Expiring:

						// Expiring volumes must have an expiration date.
						if (usageLine.ExpirationDate == null)
						{
							// An expiring line without an expiration date stops the whole loop, so
							// lines after it are not written.
							throw new ApplicationException(string.Format(StringLookup.Get("ᒮᓡᓙᓒᓛᓒᓗᓐᒉᓟᓘᓕᓞᓖᓎᒉᓛᓎᓚᓞᓒᓛᓎᓜᒉᓎᓡᓙᓒᓛᓊᓝᓒᓘᓗᒉᓍᓊᓝᓎᒕᒉᓋᓞᓝᒉᓎᓡᓙᓒᓛᓊᓝᓒᓘᓗᒉᓍᓊᓝᓎᒉᓒᓜᒉᓗᓞᓕᓕᒗᒉᓤᒙᓦ"), usageLine));
						}

						expirationDate = usageLine.ExpirationDate;
						// Units still available on the term at the database server time; 0 when no
						// license matches.
						max = licenseType?.GetExpirableAmount(usageLine.StartDate, expirationDate.Value, dbServerDateTime) ?? 0;
						break;
				}

				// Write out the usage values
				switch (usageLine.VolumeType)
				{
					case SharedData.VolumeType.Absolute:
					case SharedData.VolumeType.Periodic:
					case SharedData.VolumeType.Expiring:
						// Only expiring lines pass an expiration date; periodic and absolute lines
						// send DBNull.
						UpdateUsageValues(cmd, systemActivationId, usageLine.LicenseId, usageLine.VolumeType, expirationDate, max);
						break;

					case SharedData.VolumeType.Station:
					case SharedData.VolumeType.StationReserve:

						// Ignore these
						break;

					// Any type outside the five named cases throws, so new volume types must be
					// added here.
					default:
						throw new ApplicationException(string.Format(StringLookup.Get("ᒾᓗᓎᓡᓙᓎᓌᓝᓎᓍᒉᓟᓘᓕᓞᓖᓎᒉᓝᓢᓙᓎᒣᒉᓤᒙᓦ"), usageLine.VolumeType));
				}
			}
		}

		/// <summary>
		/// Updates the usage values of a single usage line.
		/// </summary>
		/// <param name="cmd">The command</param>
		/// <param name="systemActivationId">The system activation id.</param>
		/// <param name="licenseId">The license id to update.</param>
		/// <param name="volumeType">The type of volume to update.</param>
		/// <param name="expirationDate">The expiration date of the license to update, if any.</param>
		/// <param name="usageMax">The maximum usage to write.</param>
		private static void UpdateUsageValues(DbCommand cmd, Guid systemActivationId, int licenseId, SharedData.VolumeType volumeType, DateTime? expirationDate, long usageMax)
		{
			// Cleared because the same command is reused for every line; without this, parameters
			// from the previous line would pile up.
			cmd.Parameters.Clear();
			cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒼᓢᓜᓝᓎᓖᒪᓌᓝᓒᓟᓊᓝᓒᓘᓗᒲᓍ"), systemActivationId));
			cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒵᓒᓌᓎᓗᓜᓎᒲᓍ"), licenseId));
			cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒿᓘᓕᓞᓖᓎᒽᓢᓙᓎ"), (int)volumeType));
			cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒮᓡᓙᓒᓛᓊᓝᓒᓘᓗᒭᓊᓝᓎ"), expirationDate == null ? (object)DBNull.Value : expirationDate));
			cmd.Parameters.Add(new SqlParameter(StringLookup.Get("ᓙᒾᓜᓊᓐᓎᒶᓊᓡ"), usageMax));
			// Runs once per line on whatever connection, and transaction if any, the caller
			// attached to cmd.
			cmd.ExecuteNonQuery();
		}
	}
}
