/*
 * Defines the numeric error codes for licensing, grouped into blocks with Min/Max bounds: utility
 * 5000–5999, activation 6000–6999, client 7000–7999 and server 8000–9999, with dongle codes at
 * 8500–8599 and server-utility codes from 9000. Most members have no explicit value, so each takes
 * the previous member's value plus one. The first member of a block is pinned to its Min bound,
 * and gaps are opened with explicit values. Inserting or moving a member therefore shifts every
 * later implicit value in its run, which changes the numbers callers receive.
 */
namespace Galtarix.Licensing.Activation.Constants
{
    /// <summary>
    /// License error codes. Starting at 5000.
    /// </summary>
    public enum SALicErrorCodes
    {
        // Utility errors    5000-5999

        //BEGIN UTLITY ERRORS
        //========================================
        MinLicUtilityErr = 5000,
        /// <summary>
        /// The Max bound is declared before the first real code, so UtilActivateAPIFailure must
        /// stay explicitly assigned. Left implicit, it would become 6000 and silently share that
        /// value with MinActivationError.
        /// </summary>
        MaxLicUtilityErr = 5999,

        /// <summary>
        /// Aliased to 5000, so this run counts from 5000 (UtilActivateAPIFailure) to 5009
        /// (UtilNoMachineIDError).
        /// </summary>
        UtilActivateAPIFailure = MinLicUtilityErr,
        UtilBadActivationCode,
        UtilWebServerGeneralErr,
        UtilWebOkActivationFailed,
        UtilRefreshError,
        UtilFlushError,
        UtilNoDongleError,
        UtilNoSerialNumberError,
        UtilNoProductCodeError,
        UtilNoMachineIDError,
        //========================================
        //END UTILITY ERRORS

        // Activation errors  6000-6999
        //BEGIN ACTIVIATION LICENSE ERRORS
        //========================================
        MinActivationError = 6000,

        ActivationComErr = MinActivationError, // unexpected COM error so we return this
        ActivationUnknown,
        ActivationInvalidProductCode,
        ActivationAlreadyActivated,
        ActivationSoftwareLicensingFailed,
        ActivationInvalidACVersion,
        ActivationInvalidMachineID,
        /// <summary>
        /// This ends the implicit run that starts at 6000, so its value is 6007; 6008 to 6011 are
        /// not defined.
        /// </summary>
        ActivationInvalidSerialNumber,

        /// <summary>
        /// The explicit 6012 restarts numbering, so the three members below are 6013, 6014 and
        /// 6015.
        /// </summary>
        AdditiveActivationsUnmatchedSerialNumbersAndProductCodes = 6012,
        AdditiveActivationFailed,
        ActivationCanceledByUser,
        ActivationNotSupportByProxy,

        MaxActivationError = 6999,
        //========================================
        //END ACTIVIATION ERRORS

        // Clients error       7000-7999

        //========================================
        //BEGIN CLIENT LICENSE ERRORS

        MinClientError = 7000,
        /// <summary>
        /// As in the utility block, the Max bound comes first, so ClientComErr is pinned to 7000
        /// and the run ends at NoServerCacheData = 7013.
        /// </summary>
        MaxClientError = 7999,

        ClientComErr = MinClientError, // unexpected COM error so we return this
        ClientUnknown,
        ClientBadOp,
        ClientBadDate,
        ClientNoServer,
        ClientAsmNotFound,
        ClientOneServerAtRemote,
        ClientNoExplicitServer,
        ClientMultiInstancesNoEnterprise,
        ClientRemoteBackupNoEnterprise,
        ClientProtocolNotSupported,
        ClientNoServerConfig,
        ClientDbUnknown,
        NoServerCacheData,
        //========================================
        //END CLIENT LICENSE ERRORS


        // Server error      8000-9999

        //========================================
        //BEGIN SERVER LICENSE ERRORS

        MinServerError = 8000,
        MaxServerError = 9999,

        /// <summary>
        /// This must stay explicit, because after MaxServerError it would otherwise be 10000. The
        /// implicit run from here reaches NoVersionLicense at 8081; for example, Expired is 8003
        /// and InvalidVolumeLic is 8058.
        /// </summary>
        NoFeatures = 8001,
        NoVolume,
        Expired,
        BadPeriod,
        Unknown,
        System,
        NullPtr,
        NotInit,
        BadID,
        NoLicense,
        BadIndex,
        Shutdown,
        BadLicLine,
        LowFeature,
        LowVolume,
        NoRemoteLic,
        DupLicLine,
        ClientChallenge,
        RemoteOnCentral,
        CentralOnRemote,
        BadSerialNumber,
        WrongSerialNumber,
        NoHeader,
        NoEvalUsage,
        FeatureVolume,
        NoVolumeAct,
        BadEval,
        NotVolumeLic,
        NoVolumeSync,
        VolumeSyncPeriod,
        VolumeInLic,
        LicInVolume,
        NoCheckOut,
        LicNotFound,
        NoRoomToAdd,
        DongleRead,
        DongleWrite,
        DongleFindFirstUnit,
        FindNextUnit,
        DongleInit,
        BadName,
        NoLicensesAllowed,
        NotStandAlone,
        NotFeatureLic,
        Registry,
        RegistryType,
        CryptAcquireContext,
        CryptEncrypt,
        CryptDecrypt,
        CryptCreateHash,
        CryptHashData,
        CryptDeriveKey,
        BadSignature,
        NoGuidSpaces,
        BadRemoteSite,
        BadTempLic,
        NoLicExpire,
        InvalidVolumeLic,
        NoEvalTemp,
        ExpiredCode,
        ReadFile,
        WriteFile,
        ExpireToFar,
        DateRollback,
        VolumeMissing,
        BadUnlockCode,
        ExpireSoon,
        BadDate,
        ExceedTotalVolume,
        ExpireSoonRemote,
        ExpiredRemote,
        BadRemoteLic,
        NoActOnRemote,
        BadLocalFeatureCount,
        NoFeaturesACIS,
        NoVolumeACIS,
        LowFeatureACIS,
        SiteSwitchNoLicense,
        SiteSwitchNoVolume,
        BadVersionActivation,
        NoVersionLicense,
        /// <summary>
        /// 8082 is unused. Adding two members after NoVersionLicense would reach 8083 and duplicate
        /// this value without any compile error.
        /// </summary>
        NoGuidColons = 8083,
        /// <summary>
        /// 8084 is skipped, and the run below goes from SyncVolume at 8086 to BadNamedUser at 8113.
        /// </summary>
        CryptGetHashParam = 8085,
        SyncVolume,
        MissingMachineID,
        MismatchedMachineID,
        AlreadyActivated,
        VolumeSyncLimitExceeded,
        BadVolumeDate,
        RemoteResetNotSupported,
        AdditiveActivationDoesNotSupportHardware,
        AdditiveActivationDupSerialNumber,
        AdditiveActivationDupVersion,
        AdditiveActivationDupVolumeLicenses,
        AdditiveActivationNotSupported,
        ActivationIdChanged,
        NoReserve,
        InternalError,
        LongSerialNumberNotSupported,
        GetDatabaseIdFailed,
        GetActivationData,
        SetActivationData,
        TouchTimestamp,
        ClearTimestamp,
        DatabaseConnectFailed,
        LicenseObjectMissing,
        ProductObjectMissing,
        ProductNotFound,
        DeleteTimestamp,
        NoAvailableNamedUsersLicenses,
        BadNamedUser,
        /// <summary>
        /// The explicit values here leave 8114 to 8116 and 8118 unassigned.
        /// </summary>
        NamedUserNotInWhitelist = 8117,
        BadTermLine = 8119,
        /// <summary>
        /// ServerStarted is 8400 and ServerStopped is 8401, both inside the MinServerError to
        /// MaxServerError bounds.
        /// </summary>
        ServerStarted = 8400,
        ServerStopped,
        //========================================
        //END SERVER LICENSE ERRORS

        // Dongle errors     8500-8599

        //========================================
        //BEGIN DONGLE LICENSE ERRORS

        FirstDongleErr = 8500,

        /// <summary>
        /// Dongle codes count up from 8500, so a range check against MinServerError and
        /// MaxServerError also matches them. The first run ends with SP_IO_COMMUNICATIONS_ERRO at
        /// 8513.
        /// </summary>
        SP_SUCCESS = FirstDongleErr,
        SP_INVALID_FUNCTION_CODE,
        SP_INVALID_PACKET,
        SP_UNIT_NOT_FOUND,
        SP_ACCESS_DENIED,
        SP_INVALID_MEMORY_ADDRESS,
        SP_INVALID_ACCESS_CODE,
        SP_PORT_IS_BUSY,
        SP_WRITE_NOT_READY,
        SP_NO_PORT_FOUND,
        SP_ALREADY_ZERO,
        SP_DRIVER_OPEN_ERROR,
        SP_DRIVER_NOT_INSTALLED,
        SP_IO_COMMUNICATIONS_ERRO,
        /// <summary>
        /// 8514 is skipped, and later explicit values leave gaps at 8522–8528, 8533–8538,
        /// 8540–8541, 8543 and 8555. The last member, SP_DLL_NOT_FOUND, is 8577.
        /// </summary>
        SP_PACKET_TOO_SMALL = 8515,
        SP_INVALID_PARAMETER,
        SP_MEM_ACCESS_ERROR,
        SP_VERSION_NOT_SUPPORTED,
        SP_OS_NOT_SUPPORTED,
        SP_QUERY_TOO_LONG,
        SP_INVALID_COMMAND,
        SP_MEM_ALIGNMENT_ERROR = 8529,
        SP_DRIVER_IS_BUSY,
        SP_PORT_ALLOCATION_FAILURE,
        SP_PORT_RELEASE_FAILURE,
        SP_ACQUIRE_PORT_TIMEOUT = 8539,
        SP_SIGNAL_NOT_SUPPORTED = 8542,
        SP_UNKNOWN_MACHINE = 8544,
        SP_SYS_API_ERROR,
        SP_UNIT_IS_BUSY,
        SP_INVALID_PORT_TYPE,
        SP_INVALID_MACH_TYPE,
        SP_INVALID_IRQ_MASK,
        SP_INVALID_CONT_METHOD,
        SP_INVALID_PORT_FLAGS,
        SP_INVALID_LOG_PORT_CFG,
        SP_INVALID_OS_TYPE,
        SP_INVALID_LOG_PORT_NUM,
        SP_INVALID_ROUTER_FLGS = 8556,
        SP_INIT_NOT_CALLED,
        SP_DRVR_TYPE_NOT_SUPPORTED,
        SP_FAIL_ON_DRIVER_COMM,
        SP_SERVER_PROBABLY_NOT_UP,
        SP_UNKNOWN_HOST,
        SP_SENDTO_FAILED,
        SP_SOCKET_CREATION_FAILED,
        SP_NORESOURCES,
        SP_BROADCAST_NOT_SUPPORTED,
        SP_BAD_SERVER_MESSAGE,
        SP_NO_SERVER_RUNNING,
        SP_NO_NETWORK,
        SP_NO_SERVER_RESPONSE,
        SP_NO_LICENSE_AVAILABLE,
        SP_INVALID_LICENSE,
        SP_INVALID_OPERATION,
        SP_BUFFER_TOO_SMALL,
        SP_INTERNAL_ERROR,
        SP_PACKET_ALREADY_INITIALIZED,
        SP_PROTOCOL_NOT_INSTALLED,
        SP_DLL_NOT_FOUND,

        /// <summary>
        /// This bound is explicit, so any code appended after SP_DLL_NOT_FOUND starts at 8578.
        /// </summary>
        LastDongleErr = 8599,
        //========================================
        //END DONGLE LICENSE ERRORS

        // Server erros -----> 9000-9999

        //========================================
        //BEGIN SERVER LICENSE UTLITY ERRORS
        ServerComErr = 9000,
        /// <summary>
        /// These follow ServerComErr = 9000 and run through ServerTermTransformsNotAllowed at 9008.
        /// They fall inside the server Min/Max bounds and have no bound pair of their own.
        /// </summary>
        ServerUnknown,
        ServerACLicImp,
        ServerStandaloneRemoteNotAllowed,
        ServerInvalidConnection,
        ServerFirstConnection,
        ServerCitrixNoEnterprise,
        ServerTermLicensesNotSupported,
        ServerTermTransformsNotAllowed
        //========================================
        //END SERVER LICENSE UTLITY ERRORS
    }
}
