/*
 * Holds a snapshot of one license record and its terms, and works out how much volume it can still
 * grant. The constructor stores the raw figures. It then derives the absolute volume totals by
 * adding the units and usage of each term license active on the current UTC date, so those totals
 * are fixed at construction. GetAvailableVolume combines the periodic and absolute figures into
 * one remaining amount. TermLicense and ExpirableVolume both implement ITermLicense: the first
 * folds reserved feature counts into its usage and draws units down through ConsumeUnits, the
 * second is a plain expiring volume with no start date. LicenseContext keeps one repository per
 * thread, so code on that thread shares a transaction.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Galtarix.Licensing.Activation;
using LicenseTypes = Galtarix.Licensing.Activation.LicenseTypes;
using ACLicInf;
using Galtarix.SAL.Common;

namespace Galtarix.Licensing
{
   /// <summary>
   /// CompareTo orders instances by ID alone, so sorting a list of them sorts by license id.
   /// </summary>
   internal class LicenseInfo : ILicenseInfo3, ILicenseInfo2, IComparable<LicenseInfo>
   {
      internal LicenseInfo( int id, string name, long featureCountMax, LicenseTypes.VolumeLicense.PeriodEnum periodTime,
            long periodicVolumeMax, DateTime expires, long featureCountCurrent, long periodicVolumeCurrent,
            DateTime periodStart, bool isVolume, bool isFeature, bool isSystem,
            long absoluteVolumeMax, long absoluteVolumeCurrent, ITermLicense[] termLicenses,
            IReserveFeature[] reserveFeatures, int reserveId, int expireWarningDays, bool termOnly )
      {
         this.ID = id;
         this.Name = name;
         this.FeatureCountMax = featureCountMax;
         // The period enum is kept only as its numeric value.
         this.PeriodicVolumeTime = (long)periodTime;
         this.PeriodicVolumeMax = periodicVolumeMax;
         this.Expires = expires;
         this.FeatureCountCurrent = featureCountCurrent;
         this.PeriodicVolumeCurrent = periodicVolumeCurrent;
         this.PeriodStart = periodStart;
         this.TermOnly = termOnly;
         isVolumeLic = isVolume;
         isFeatureLic = isFeature;
         isSystemLic = isSystem;
         // For volume licenses, negative non-expirable figures are clamped to zero; for other
         // licenses they are stored unchanged, so a negative value can remain.
         this.NonExpirableAbsoluteVolumeMax = ( isVolume ) ? Math.Max( 0L, absoluteVolumeMax ) : absoluteVolumeMax;
         this.NonExpirableAbsoluteVolumeCurrent = ( isVolume ) ? Math.Max( 0L, absoluteVolumeCurrent ) : absoluteVolumeCurrent;
         // Must be assigned before the absolute totals below, because GetUsableTerms reads the
         // TermLicenses property.
         this.TermLicenses = termLicenses;
         this.ReserveFeatures = reserveFeatures;
         this.ReserveId = reserveId;
         this.ExpireWarningDays = expireWarningDays;
         // New lic version?
         AbsoluteVolumeMax = ( LicenseTypes.LicenseType.IsVolumeLicense( id ) &&
                               ( ( absoluteVolumeMax >= 0 ) || ( termLicenses.Length > 0 ) ) ) ?
                               GetUsableTerms().Aggregate( Math.Max( 0L, absoluteVolumeMax ), ( i, term ) => i + term.Units ) :
                               -1;
         // Both absolute totals follow one rule. If LicenseType.IsVolumeLicense accepts the id,
         // and either the base figure is zero or above or terms exist, the total is the base
         // clamped to zero plus the values of the active terms; otherwise it is -1. For example, a
         // base maximum of -1 with active terms of 100 and 50 units gives 150, while a base of -1
         // with no terms gives -1. The check uses the id, not the isVolume argument.
         AbsoluteVolumeCurrent = ( LicenseTypes.LicenseType.IsVolumeLicense( id ) &&
                                   ( ( absoluteVolumeCurrent >= 0 ) || ( termLicenses.Length > 0 ) ) ) ?
                                   GetUsableTerms().Aggregate( Math.Max( 0L, absoluteVolumeCurrent ), ( i, term ) => i + term.CurrentUsage ) :
                                   -1;
      }

      public int ID
      {
         get { return this.id; }
         private set { this.id = value; }
      }

      public string Name
      {
         get { return this.name; }
         private set { this.name = value; }
      }

      public long FeatureCountMax
      {
         get { return this.featureCountMax; }
         private set { this.featureCountMax = value; }
      }

      public long PeriodicVolumeTime
      {
         get { return this.periodicVolumeTime; }
         private set { this.periodicVolumeTime = value; }
      }

      public long PeriodicVolumeMax
      {
         get { return this.periodicVolumeMax; }
         private set { this.periodicVolumeMax = value; }
      }

      public DateTime Expires
      {
         get { return this.expires; }
         private set { this.expires = value; }
      }

      public long FeatureCountCurrent
      {
         get { return this.featureCountCurrent; }
         private set { this.featureCountCurrent = value; }
      }

      public long PeriodicVolumeCurrent
      {
         get { return this.periodicVolumeCurrent; }
         private set { this.periodicVolumeCurrent = value; }
      }

      public DateTime PeriodStart
      {
         get { return this.periodStart; }
         private set { this.periodStart = value; }
      }

      public int ReserveId
      {
         get { return this.reserveId; }
         private set { this.reserveId = value; }
      }

      /// <summary>
      /// Checks if the license record is a volume license
      /// </summary>
      public bool IsVolumeLicense()
      {
         return this.isVolumeLic;
      }

      /// <summary>
      /// Checks if the license record is a feature license
      /// </summary>
      public bool IsFeatureLicense()
      {
         return this.isFeatureLic;
      }

      public long AbsoluteVolumeMax
      {
         get { return this.absoluteVolumeMax; }

         private set { this.absoluteVolumeMax = value; }
      }

      public long AbsoluteVolumeCurrent
      {
         get { return this.absoluteVolumeCurrent; }

         private set { this.absoluteVolumeCurrent = value; }
      }

      /// <summary>
      /// Returns -1 only when neither a periodic nor an absolute maximum is set. Otherwise each
      /// maximum that is zero or above adds its remaining amount, with negative usage counted as
      /// zero. For example, periodic 100 with usage 30 and absolute 50 with usage -1 give 70 + 50 =
      /// 120. Usage above a maximum is not clamped, so the result can be negative.
      /// </summary>
      public long GetAvailableVolume()
      {
         if ( ( PeriodicVolumeMax < 0 ) && ( AbsoluteVolumeMax < 0 ) )
            return -1L;

         long availableVolume = 0L;
         if ( PeriodicVolumeMax >= 0 )
            availableVolume = PeriodicVolumeMax - Math.Max( 0, PeriodicVolumeCurrent );
         if ( AbsoluteVolumeMax >= 0 )
            availableVolume += AbsoluteVolumeMax - Math.Max( 0, AbsoluteVolumeCurrent );

         return availableVolume;
      }

      /// <summary>
      /// Checks if the license is a system license
      /// </summary>
      public bool IsSystemLicense()
      {
         return this.isSystemLic;
      }

      public long NonExpirableAbsoluteVolumeMax
      {
         get { return this.nonExpirableAbsoluteVolumeMax; }

         private set { this.nonExpirableAbsoluteVolumeMax = value; }
      }

      public long NonExpirableAbsoluteVolumeCurrent
      {
         get { return this.nonExpirableAbsoluteVolumeCurrent; }

         private set { this.nonExpirableAbsoluteVolumeCurrent = value; }
      }
      public IExpirableVolume2[] ExpirableVolumes
      {
         get
         {
            // Only ExpirableVolume entries among the terms are returned, and only for volume
            // licenses; a new array is built on each read, and other licenses get an empty one.
            return isVolumeLic ? TermLicenses.OfType<ExpirableVolume>().ToArray<IExpirableVolume2>() : new IExpirableVolume2[] { };
         }
      }

      public ITermLicense[] TermLicenses
      {
         get { return this.termLicenses; }
         private set { this.termLicenses = value; }
      }

      /// <summary>
      /// Gets whether the license is a term-only license. 
      /// </summary>
      public bool TermOnly { get; }

      /// <summary>
      /// Gets the number of days warning prior to license expiration.
      /// </summary>
      public int ExpireWarningDays { get; }

      public IReserveFeature[] ReserveFeatures
      {
         get { return this.reserveFeatures; }
         private set { this.reserveFeatures = value; }
      }

      public int CompareTo( LicenseInfo other )
      {
         return this.ID.CompareTo( other.ID );
      }

      /// <summary>
      /// Set once in the constructor and returned by the matching IsVolumeLicense, IsFeatureLicense
      /// and IsSystemLicense methods.
      /// </summary>
      private readonly bool isVolumeLic;
      private readonly bool isFeatureLic;
      private readonly bool isSystemLic;

      private int id;
      private string name;

      private long featureCountMax;
      private long periodicVolumeTime;
      private long periodicVolumeMax;
      private DateTime expires;
      private long featureCountCurrent;
      private long periodicVolumeCurrent;
      private DateTime periodStart;
      private long absoluteVolumeMax;
      private long absoluteVolumeCurrent;
      private long nonExpirableAbsoluteVolumeMax;
      private long nonExpirableAbsoluteVolumeCurrent;
      private ITermLicense[] termLicenses;
      private IReserveFeature[] reserveFeatures;
      private int reserveId;

      /// <summary>
      /// Filters by the current UTC date through ITermLicense.IsActive, so TermLicense checks both
      /// its start and end dates while ExpirableVolume checks only its end date.
      /// </summary>
      private List<ITermLicense> GetUsableTerms()
      {
         DateTime now = DateUtility.UtcToday();

         return TermLicenses.Where( i => i.IsActive( now ) ).ToList();
      }
   }

   internal class TermLicense : ITermLicense
   {
      internal TermLicense( DateTime start, DateTime end, long units, long usage, int warningDays, int rolloverId, long rolloverUnits, IReserveFeature[] reserveFeatures )
      {
         StartDate = start;
         EndDate = end;
         Units = units;
         CurrentUsage = usage;
         WarningDays = warningDays;
         RolloverId = rolloverId;
         RolloverUnits = rolloverUnits;
         this.ReserveFeatures = reserveFeatures;
      }

      /// <summary>
      /// Raw usage without reserved feature counts; ConsumeUnits adds to this field directly.
      /// </summary>
      private long currentUsage;

      public DateTime StartDate { get; private set; }

      public DateTime EndDate { get; }

      public long Units { get; }

      /// <summary>
      /// Adds the current counts of all reserve features to the raw usage, whatever their Expires
      /// date. For example, raw usage 40 with reserves of 5 and 3 reads as 48, and a null reserve
      /// array adds nothing.
      /// </summary>
      public long CurrentUsage
      {
         get
         {
            IReserveFeature[] features = ReserveFeatures;
            long reserved = ( features == null ) ? 0L : features.Sum( f => f.FeatureCountCurrent );
            return currentUsage + reserved;
         }
         private set { currentUsage = value; }
      }

      public int WarningDays { get; }

      public int RolloverId { get; }

      public long RolloverUnits { get; }

      public IReserveFeature[] ReserveFeatures { get; }

      /// <summary>
      /// Takes as many of the requested items as the term has left and returns the part it could
      /// not cover, so the remainder can be passed to another term. With 100 units and usage 90, a
      /// request of 25 uses the last 10 and returns 15, while a request of 5 returns 0. A request
      /// equal to the remaining amount takes the else branch and also returns 0.
      /// </summary>
      internal long ConsumeUnits( long items )
      {
         long available = Units - CurrentUsage;

         if ( items < available )
         {
            // Added to the raw usage field, so reserved counts stay counted once.
            currentUsage += items;
            return 0;
         }
         else
         {
            currentUsage += available;
            return items - available;
         }
      }

      /// <summary>
      /// DateUtility.UninitializedDate marks a term that has no start date.
      /// </summary>
      internal bool HasStartDate()
      {
         return StartDate != DateUtility.UninitializedDate;
      }

      /// <summary>
      /// Implemented explicitly, so it is reached only through an ITermLicense reference, as
      /// GetUsableTerms does. A term without a start date counts as started, and the end date is
      /// judged by DateUtility.IsExpired.
      /// </summary>
      bool ITermLicense.IsActive( DateTime utcNow )
      {
         return ( this.HasStartDate() == false || StartDate <= utcNow ) && DateUtility.IsExpired( EndDate, utcNow ) == false;
      }
   }

   /// <summary>
   /// Presents an expiring volume as a term license: no start date, its expiry as the end date,
   /// VolumeMax as units, a fixed warning of 7 days, -1 for both rollover values and no reserved
   /// features.
   /// </summary>
   internal class ExpirableVolume : IExpirableVolume2, ITermLicense
   {
      internal ExpirableVolume( long volumeMax, long volumeCurrent, DateTime expires )
      {
         VolumeMax = volumeMax;
         VolumeCurrent = volumeCurrent;
         Expires = expires;
      }
      public long VolumeMax { get; }

      public DateTime Expires { get; }

      /// <summary>
      /// Can be set from inside the assembly, and CurrentUsage reads it live.
      /// </summary>
      public long VolumeCurrent { get; internal set; }

      public DateTime StartDate { get { return DateUtility.UninitializedDate; } }

      public DateTime EndDate { get { return this.Expires; } }

      public long Units { get { return this.VolumeMax; } }

      public long CurrentUsage => this.VolumeCurrent;

      public int WarningDays
      {
         get { return 7; }
      }

      public int RolloverId { get { return -1; } }

      public long RolloverUnits { get { return -1; } }

      public IReserveFeature[] ReserveFeatures { get { return new IReserveFeature[] { }; } }

      /// <summary>
      /// Only the end date matters here, since StartDate is always the uninitialized marker.
      /// </summary>
      public bool IsActive( DateTime utcNow )
      {
         return DateUtility.IsExpired( EndDate, utcNow ) == false;
      }
   }

   /// <summary>
   /// Pairs a reserved feature count with its expiry; TermLicense.CurrentUsage sums these counts.
   /// </summary>
   internal class ReserveFeature : IReserveFeature
   {
      internal ReserveFeature( long featureCountCurrent, DateTime expires )
      {
         this.FeatureCountCurrent = featureCountCurrent;
         this.Expires = expires;
      }

      public DateTime Expires { get; private set; }
      public long FeatureCountCurrent { get; private set; }
   }

   internal class LicenseContext
   {
      // Note! Uses thread statics to store data
      // IMPORTANT NOTE!!!
      // Do NOT start a new thread while executing a transaction unless you fully understand
      // that when using ThreadStatic, all threads are disjoint!
      // This means that you can potentionally start a transaction in one thread (and maintain the
      // lock to the transaction object) and THEN start a second thread which ALSO starts a
      // transaxtion while the other atempts to; this will fail, since only one transaction is
      // allowed per thread
      // START NO NEW THREADS WITHIN A TRANSACTION!! Not unless you fully understand the possible
      // implications of what you are going to do!!
      [ThreadStatic] static private LicenseUsageRepository currentTransaction;

      
      /// <summary>
      /// Returns the repository set for this thread, if any, and ignores the connection string in
      /// that case; otherwise it builds a new repository from the connection string on every call
      /// and does not store it.
      /// </summary>
      static internal LicenseUsageRepository GetCurrent( string connectionString )
      {
         if ( currentTransaction == null )
            return new LicenseUsageRepository( connectionString );

         return currentTransaction;
      }

      /// <summary>
      /// Affects only the calling thread; setting null makes GetCurrent go back to building a new
      /// repository on each call.
      /// </summary>
      static internal void SetCurrent( LicenseUsageRepository transaction )
      {
         currentTransaction = transaction;
      }
   }
}
