/*
 * Forwards every IDataReader and IDataRecord call to one wrapped reader and adds typed getters
 * that find columns by name. Most of these ByName getters look the column up through GetOrdinal,
 * so a missing name fails with a message listing the columns the result set does have. Dates read
 * through GetDateTime and the UTC getters come back with DateTimeKind.Utc. The indexers and
 * GetValue return the provider's raw value. Callers advance with Read or NextResult, read columns
 * of the current row, and dispose the wrapper, which disposes the wrapped reader.
 */
using System;
using System.Data;

using Galtarix.Licensing.SharedData;

namespace Galtarix.Licensing
{
   /// <summary>
   /// Wraps <see cref="IDataReader"/> instances and provides all methods and properties of 
   /// both <see cref="IDataReader"/> and <see cref="IDataRecord"/>, plus typed access to
   /// columns by name.
   /// </summary>
   internal class DataReaderWrapper : IDataReader
   {
      #region Fields

      /// <summary>
      /// The wrapped reader that every member calls into; Close and Dispose are forwarded to it as
      /// well.
      /// </summary>
      private readonly IDataReader mReader;

      #endregion Fields

      #region Constructors

      /// <summary>
      /// Creates a new instance wrapping the given <see cref="IDataReader"/>.
      /// </summary>
      /// <param name="reader"></param>
      internal DataReaderWrapper( IDataReader reader )
      {
         // Stored as given; every member dereferences it, so a null reader fails on first use
         // rather than here.
         mReader = reader;
      }

      #endregion Constructors

      #region Public methods

      public void Close()
      {
         mReader.Close();
      }

      public DataTable GetSchemaTable()
      {
         return mReader.GetSchemaTable();
      }

      public bool NextResult()
      {
         return mReader.NextResult();
      }

      public bool Read()
      {
         return mReader.Read();
      }

      #endregion Public methods

      #region Public properties

      public int Depth
      {
         get { return mReader.Depth; }
      }

      public bool IsClosed
      {
         get { return mReader.IsClosed; }
      }

      public int RecordsAffected
      {
         get { return mReader.RecordsAffected; }
      }

      #region IDataRecord members (excluding the [] operator)

      public bool GetBoolean( int ordinal )
      {
         return mReader.GetBoolean( ordinal );
      }

      /// <summary>
      /// Goes through GetOrdinal so an unknown name yields the descriptive
      /// IndexOutOfRangeException; a DBNull value is left to the reader's own GetBoolean.
      /// </summary>
      public bool GetBooleanByName( string name )
      {
         int ordinal = GetOrdinal( name );

         return mReader.GetBoolean( ordinal );
      }

      /// <summary>
      /// Reads through the string indexer rather than GetOrdinal, so an unknown name raises the
      /// provider's own exception. DBNull maps to null, and any other value is unboxed, so the
      /// column must hold a boxed bool.
      /// </summary>
      public bool? GetNullableBooleanByName( string name )
      {
         object value = mReader[name];

         if ( value == DBNull.Value ) return null;

         return (bool)value;
      }

      public byte GetByte( int ordinal )
      {
         return mReader.GetByte( ordinal );
      }

      public long GetBytes( int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length )
      {
         return mReader.GetBytes( ordinal, dataOffset, buffer, bufferOffset, length );
      }

      public char GetChar( int ordinal )
      {
         return mReader.GetChar( ordinal );
      }

      public long GetChars( int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length )
      {
         return mReader.GetChars( ordinal, dataOffset, buffer, bufferOffset, length );
      }

      public Guid GetGuid( int ordinal )
      {
         return mReader.GetGuid( ordinal );
      }

      public Guid GetGuidByName( string name )
      {
         int ordinal = GetOrdinal( name );

         return mReader.GetGuid( ordinal );
      }

      public short GetInt16( int ordinal )
      {
         return mReader.GetInt16( ordinal );
      }

      public int GetInt32( int ordinal )
      {
         return mReader.GetInt32( ordinal );
      }

      public int GetInt32ByName( string name )
      {
         int ordinal = GetOrdinal( name );

         return mReader.GetInt32( ordinal );
      }

      public long GetInt64( int ordinal )
      {
         return mReader.GetInt64( ordinal );
      }

      public long GetInt64ByName( string name )
      {
         int ordinal = GetOrdinal( name );

         return mReader.GetInt64( ordinal );
      }

      /// <summary>
      /// DBNull becomes null; any other value is unboxed to long, which throws InvalidCastException
      /// if the provider returned a narrower type such as Int32.
      /// </summary>
      public long? GetNullableInt64ByName( string name )
      {
         object value = mReader[name];

         if ( value == DBNull.Value ) return null;

         return (long)value;
      }

      /// <summary>
      /// The raw column value is unboxed straight to the enum, so it must be boxed as the enum's
      /// underlying integral type; no range check is made, so an undefined number becomes an
      /// unnamed enum value.
      /// </summary>
      public LicenseActivationData.DbEngineEditionEnum GetDbEngineEditionByName( string name )
      {
         // This method will have to be updated if SqlEngineEditionEnum ever gets new items
         return (LicenseActivationData.DbEngineEditionEnum)mReader[name];
      }
      /// <summary>
      /// The column text is parsed as a System.Version, which needs at least major and minor parts,
      /// e.g. "11.0.2100.60"; only the major number is used.
      /// </summary>
      public LicenseActivationData.DbProductVersionEnum GetDbProductVersionByName( string name )
      {
         // This method will have to be updated when new versions of Sql Server are released
         var engineVersion = new Version( mReader[name].ToString() );
         var productVersion = LicenseActivationData.DbProductVersionEnum.Unknown;

         // Major 10, as in "10.50.1600.1", maps to SqlServer2008; any major above 10, such as 11
         // or 15, maps to SqlServer2012; anything below 10 stays Unknown.
         if ( engineVersion.Major == 10 )
            productVersion = LicenseActivationData.DbProductVersionEnum.SqlServer2008;
         else if ( engineVersion.Major > 10 )
            productVersion = LicenseActivationData.DbProductVersionEnum.SqlServer2012;

         return productVersion;
      }

      /// <summary>
      /// Unboxes straight to VolumeType with no DBNull or range check.
      /// </summary>
      public VolumeType GetVolumeTypeByName( string name )
      {
         return (VolumeType)mReader[name];
      }

      public DateTime GetDateTime( int ordinal )
      {
         // Time is always UTC in the database, but timestamps lose UTC flag when sent
         // from this process to SQL Server. Compensate by setting the kind back to UTC
         // when reading values from the database
         return DateTime.SpecifyKind( mReader.GetDateTime( ordinal ), DateTimeKind.Utc );
      }
      public IDataReader GetData( int i )
      {
         return mReader.GetData( i );
      }
      /// <summary>
      /// Same UTC treatment as GetDateTime, but found by name; DBNull is not caught here, which is
      /// what the nullable variant is for.
      /// </summary>
      public DateTime GetUtcDateTimeByName( string name )
      {
         int ordinal = GetOrdinal( name );

         return DateTime.SpecifyKind( mReader.GetDateTime( ordinal ), DateTimeKind.Utc );
      }

      /// <summary>
      /// Checks DBNull before reading, and the non-null path reuses GetDateTime, so the UTC kind is
      /// applied in one place.
      /// </summary>
      public DateTime? GetNullableUtcDateTimeByName( string name )
      {
         int ordinal = GetOrdinal( name );

         if ( IsDBNull( ordinal ) ) return null;

         // Time is always UTC in the database, but timestamps lose UTC flag when sent
         // from this process to SQL Server. Compensate by setting the kind back to UTC
         // when reading values from the database
         return GetDateTime( ordinal );
      }

      public string GetString( int ordinal )
      {
         return mReader.GetString( ordinal );
      }

      /// <summary>
      /// Unlike GetString, DBNull maps to null instead of reaching the provider.
      /// </summary>
      public string GetStringByName( string name )
      {
         int ordinal = GetOrdinal( name );

         if ( IsDBNull( ordinal ) ) return null;

         return GetString( ordinal );
      }

      public object GetValue( int ordinal )
      {
         return mReader.GetValue( ordinal );
      }

      public int GetValues( object[] values )
      {
         return mReader.GetValues( values );
      }

      public bool IsDBNull( int ordinal )
      {
         return mReader.IsDBNull( ordinal );
      }

      /// <summary>
      /// Because the lookup goes through GetOrdinal, a missing column throws instead of returning
      /// false.
      /// </summary>
      public bool IsDBNullByName( string name )
      {
         int ordinal = GetOrdinal( name );

         return mReader.IsDBNull( ordinal );
      }

      #endregion IDataRecord members (excluding the [] operator)


      public int FieldCount
      {
         get { return mReader.FieldCount; }
      }

      /// <summary>
      /// Both indexers return raw provider values without the UTC adjustment that GetDateTime
      /// applies.
      /// </summary>
      public object this[int ordinal]
      {
         get { return mReader[ordinal]; }
      }

      public object this[string name]
      {
         get { return mReader[name]; }
      }
      #endregion Public properties

      #region Remaining methods

      public decimal GetDecimal( int ordinal )
      {
         return mReader.GetDecimal( ordinal );
      }

      public double GetDouble( int ordinal )
      {
         return mReader.GetDouble( ordinal );
      }

      public float GetFloat( int ordinal )
      {
         return mReader.GetFloat( ordinal );
      }

      public string GetName( int ordinal )
      {
         return mReader.GetName( ordinal );
      }

      /// <summary>
      /// Only IndexOutOfRangeException is translated; other exceptions propagate unchanged, and the
      /// original is kept as the inner exception.
      /// </summary>
      public int GetOrdinal( string name )
      {
         try
         {
            return mReader.GetOrdinal( name );
         }
         catch ( IndexOutOfRangeException ex )
         {
            // Create our own exception to include available ordinals in the message
            string availableOrdinals = string.Empty;
            for ( int i = 0; i < mReader.FieldCount; i++ )
            {
               // The separator goes before every name after the first, so columns Id and Name give
               // "Id, Name", and a reader with no fields gives an empty list.
               if ( availableOrdinals.Length > 0 ) availableOrdinals += ", ";
               availableOrdinals += mReader.GetName( i );
            }

            throw new IndexOutOfRangeException(
               string.Format(
                  "Could not find specified column \"{0}\" in results.\nSelected columns are [ {1} ].",
                  name, availableOrdinals ),
               ex
           );
         }
      }

      public string GetDataTypeName( int ordinal )
      {
         return mReader.GetDataTypeName( ordinal );
      }

      public Type GetFieldType( int ordinal )
      {
         return mReader.GetFieldType( ordinal );
      }

      public void Dispose()
      {
         mReader.Dispose();
      }

      /// <summary>
      /// Compares names case-insensitively under invariant culture and never throws for an absent
      /// column, so it can guard an optional ByName read. A reader with no fields returns false.
      /// </summary>
      public bool HasColumn( string columnName )
      {
         for ( int i = 0; i < mReader.FieldCount; i++ )
         {
            if ( mReader.GetName( i ).Equals( columnName, StringComparison.InvariantCultureIgnoreCase ) )
               return true;
         }
         return false;
      }
      #endregion Remaining methods
   }
}
