/*
 * Opens registry hive roots in a chosen 64-bit or 32-bit view by calling RegOpenKeyEx with WOW64
 * access flags and wrapping the raw handle in a RegistryKey through reflection. GetValue builds on
 * OpenBaseKey, reading from the 64-bit view first and falling back to the 32-bit view only when
 * the first attempt found nothing. SplitHiveType turns a full path that starts with a hive name
 * into the hive and the remaining subkey path, the form GetValue takes. Each lookup step is logged
 * through Log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Win32;
using Autorun.Tool.Logging;
using System.Security.Principal;

namespace Autorun.Tool
{
  public static class RegistryEx
  {
    #region Binding
    /// <summary>
    /// Values passed as samDesired to RegOpenKeyEx; the composite members OR standard rights in the
    /// high word with key-specific rights, and WoW6432 or Wow6464 picks the registry view that is
    /// opened.
    /// </summary>
    [Flags]
    public enum RegistryAccessMask
    {
      QueryValue = 0x0001,
      SetValue = 0x0002,
      CreateSubKey = 0x0004,
      EnumerateSubKeys = 0x0008,
      Notify = 0x0010,
      CreateLink = 0x0020,
      WoW6432 = 0x0200,
      Wow6464 = 0x0100,
      Write = 0x00020000 | SetValue | CreateSubKey,
      Read = 0x00020000 | QueryValue | EnumerateSubKeys | Notify,
      Execute = 0x00020000 | QueryValue | EnumerateSubKeys | Notify,
      AllAccess = 0x000F0000 | QueryValue | SetValue | CreateSubKey | EnumerateSubKeys | Notify | CreateLink,
    } // enum



    /// <summary>
    /// Enumeration of supported registry hive types from the <see cref="Microsoft.Win32.RegistryKey"/> class.
    /// </summary>
    public enum RegistryHiveType
    {
      /// <summary>
      /// x86 (or x32) registry hive.
      /// </summary>
      X86 = 0,

      /// <summary>
      /// x64 registry hive.
      /// </summary>
      X64 = 1
    }
    #endregion

    #region Fields
    /// <summary>
    /// Predefined root handle values passed as hKey to RegOpenKeyEx; a hive not listed here makes
    /// OpenBaseKey throw KeyNotFoundException on lookup.
    /// </summary>
    private static Dictionary<Microsoft.Win32.RegistryHive, UIntPtr> _hiveKeys =
        new Dictionary<Microsoft.Win32.RegistryHive, UIntPtr>()
        {
                { Microsoft.Win32.RegistryHive.ClassesRoot, new UIntPtr(0x80000000) },
                { Microsoft.Win32.RegistryHive.CurrentConfig, new UIntPtr(0x80000005) },
                { Microsoft.Win32.RegistryHive.CurrentUser, new UIntPtr(0x80000001) },
                { Microsoft.Win32.RegistryHive.LocalMachine, new UIntPtr(0x80000002) },
                { Microsoft.Win32.RegistryHive.PerformanceData, new UIntPtr(0x80000004) }
        };
    /// <summary>
    /// Maps the requested view to the WOW64 flag that OpenBaseKey ORs into the access mask.
    /// </summary>
    private static Dictionary<RegistryHiveType, RegistryAccessMask> _accessMasks =
        new Dictionary<RegistryHiveType, RegistryAccessMask>()
        {
                { RegistryHiveType.X64, RegistryAccessMask.Wow6464 },
                { RegistryHiveType.X86, RegistryAccessMask.WoW6432 }
        };
    #endregion

    #region Native methods
    [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
    public static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, uint ulOptions, uint samDesired, out IntPtr hkResult);
    #endregion



    #region OpenKeyBaseEx
    /// <summary>
    /// Provides a way to open 64-bit and 32-bit native registry keys on Windows XP or later.
    /// </summary>
    /// <param name="registryHive">The registry hive.</param>
    /// <param name="flags">The read or write and x64/x32 flags.</param>
    /// <param name="registryType">The preferred registry view.</param>
    /// <returns>64-bit or 32-bit <see cref="Microsoft.Win32.RegistryKey"/> instance equal to the provided hive.</returns>
    public static RegistryKey OpenBaseKey(RegistryHive registryHive, RegistryAccessMask flags, RegistryHiveType registryType)
    {
      // Example: LocalMachine with QueryValue and X64 gives hKey 0x80000002 and samDesired 0x0001
      // | 0x0100 = 0x0101.
      UIntPtr hiveKey = _hiveKeys[registryHive];
      flags |= _accessMasks[registryType];

#pragma warning disable CS0618 // Type or member is obsolete
        // Only NT-family Windows with a major version above 5 proceeds; anything else throws
        // PlatformNotSupportedException.
        if (Environment.OSVersion.Platform == System.PlatformID.Win32NT &&
#pragma warning restore CS0618 // Type or member is obsolete
            Environment.OSVersion.Version.Major > 5)
      {
        IntPtr hkResult = IntPtr.Zero;
        // An empty subKey opens a new handle to the hive root itself, with the requested view and
        // rights.
        var returnCode = RegOpenKeyEx(hiveKey, string.Empty, 0, (uint)flags, out hkResult);
        if (returnCode == 0)
        {
          // SafeRegistryHandle is looked up by name in the assembly that defines
          // SafeHandleZeroOrMinusOneIsInvalid and built through its (IntPtr, bool) constructor,
          // non-public first and then public; true means the handle owns the key.
          var registryAssembly = typeof(Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid).Assembly;
          Type safeRegistryHandleType = registryAssembly.GetType("Microsoft.Win32.SafeHandles.SafeRegistryHandle");

          var safeHandleConstructor = safeRegistryHandleType.GetConstructor(
              BindingFlags.Instance | BindingFlags.NonPublic,
              null,
              new Type[] { typeof(System.IntPtr), typeof(System.Boolean) },
              null);

          if (safeHandleConstructor == null)
          {
            safeHandleConstructor = safeRegistryHandleType.GetConstructor(
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new Type[] { typeof(IntPtr), typeof(Boolean) },
                null);
          }

          var safeHandle = safeHandleConstructor
              .Invoke(new Object[] { hkResult, true });

          // Create a new Registry key using the private constructor using a
          // safe handle - new RegistryKey(SafeRegistryHandle hkResult, Boolean writable)
          var safeHandleKeyConstructor = typeof(Microsoft.Win32.RegistryKey).GetConstructor(
              BindingFlags.Instance | BindingFlags.NonPublic,
              null,
              new Type[] { safeRegistryHandleType, typeof(Boolean) },
              null);

          // Alternative: new RegistryKey(IntPtr hkey, Boolean writable, Boolean systemkey, Boolean remoteKey, Boolean isPerfData)
          var intPtrKeyConstructor = typeof(Microsoft.Win32.RegistryKey).GetConstructor(
              BindingFlags.Instance | BindingFlags.NonPublic,
              null,
              new Type[] { typeof(System.IntPtr), typeof(System.Boolean), typeof(System.Boolean), typeof(System.Boolean), typeof(System.Boolean) },
              null);

          // If success, create and return the instance
          Object result;
          // The first available route wins: the five-argument IntPtr constructor, then the
          // (SafeRegistryHandle, bool) constructor, then the public static FromHandle.
          if (intPtrKeyConstructor != null)
          {
            // The last flag tells whether the opened hive is PerformanceData.
            result = intPtrKeyConstructor.Invoke(new object[] { hkResult, true, false, false, hiveKey == _hiveKeys[RegistryHive.PerformanceData] });
          }
          else if (safeHandleKeyConstructor != null)
          {
            result = safeHandleKeyConstructor.Invoke(new object[] { safeHandle, true });
          }
          else
          {
            // In .Net 4.0 the constructor has gone away but the FromHandle method is there
            result = typeof(Microsoft.Win32.RegistryKey).GetMethod("FromHandle",
                BindingFlags.Static | BindingFlags.Public,
                null,
                new System.Type[] { safeRegistryHandleType },
                null).Invoke(null, new object[] { safeHandle });
          }
          // reset the key name to empty
          System.Reflection.FieldInfo fieldInfo = typeof(Microsoft.Win32.RegistryKey).GetField("keyName", BindingFlags.Instance | BindingFlags.NonPublic);
          // The name is cleared only when a private field called keyName exists on this runtime's
          // RegistryKey.
          if (fieldInfo != null)
          {
            fieldInfo.SetValue(result, string.Empty);
          }
          // cast RegistryKey so both .Net 4.0 and .Net 3.x versions will work
          return (Microsoft.Win32.RegistryKey)result;
        }
        else if (returnCode == 0x02) // ERROR_FILE_NOT_FOUND
        {
          // ERROR_FILE_NOT_FOUND gives null; any other nonzero code becomes a Win32Exception
          // carrying that code.
          return null; // key not found
        }
        else
          throw new Win32Exception(returnCode);
      }
      else
        throw new System.PlatformNotSupportedException("The platform or operating system must be Windows XP or later.");
    }
    #endregion


    /// <summary>
    /// Splits a path such as HKEY_CURRENT_USER\Software\X into CurrentUser and Software\X and
    /// returns true; only the three hive names checked here are known. Any other prefix returns
    /// false with LocalMachine and the unchanged path. Matching is case-sensitive, and Replace
    /// removes every occurrence of the prefix plus backslash, not only the leading one.
    /// </summary>
    public static bool SplitHiveType(string fullRegPath, ref RegistryHive regHive, ref string shortRegPath)
    {
      // Defaults are set before matching so both ref outputs are defined even when false is
      // returned.
      regHive = RegistryHive.LocalMachine;
      shortRegPath = fullRegPath;

      if (fullRegPath.StartsWith(@"HKEY_LOCAL_MACHINE"))
      {
        regHive = RegistryHive.LocalMachine;
        shortRegPath = fullRegPath.Replace(@"HKEY_LOCAL_MACHINE\", "");
        return true;
      }

      if (fullRegPath.StartsWith(@"HKEY_CURRENT_USER"))
      {
        regHive = RegistryHive.CurrentUser;
        shortRegPath = fullRegPath.Replace(@"HKEY_CURRENT_USER\", "");
        return true;
      }

      if (fullRegPath.StartsWith(@"HKEY_CLASSES_ROOT"))
      {
        regHive = RegistryHive.ClassesRoot;
        shortRegPath = fullRegPath.Replace(@"HKEY_CLASSES_ROOT\", "");
        return true;
      }

      return false;
    }





    /// <summary>
    /// Returns the named value under regPath, trying the 64-bit view and then the 32-bit view. The
    /// 32-bit view is read only while the result is still null, so a missing key or value falls
    /// through. A null root from OpenBaseKey makes OpenSubKey throw, and any exception sets the
    /// result to boxed false, so callers can get null, false or the stored value.
    /// </summary>
    public static object GetValue(Microsoft.Win32.RegistryHive registryHive, string regPath, string regValueName)
    {
      Log.WriteInfo("RegistryEx.GetStringValue start.");

      object retval = null;

      try
      {
        using (Microsoft.Win32.RegistryKey localRegistryHive =
            RegistryEx.OpenBaseKey(registryHive, RegistryEx.RegistryAccessMask.QueryValue, RegistryEx.RegistryHiveType.X64))
        {
          using (Microsoft.Win32.RegistryKey checkKey = localRegistryHive.OpenSubKey(regPath, writable: false))
          {
            if (checkKey != null)
            {
              Log.WriteInfo("Registry64 key exists '{0}'", regPath);

              // GetValue returns null when the value name is absent, which lets the 32-bit lookup
              // run next.
              retval = checkKey.GetValue(regValueName);
              checkKey.Close();
            }
            else
            {
              Log.WriteInfo("Registry64 key not exists '{0}'", regPath);
            }
          }
        }
      }
      catch
      {
        Log.WriteInfo("Registry64 Exception happened.");
        // Boxed false is non-null, so it also stops the 32-bit lookup below.
        retval = false;
      }

      try
      {
        if (retval == null)
        {
          using (Microsoft.Win32.RegistryKey localRegistryHive32 =
              RegistryEx.OpenBaseKey(registryHive, RegistryEx.RegistryAccessMask.QueryValue, RegistryEx.RegistryHiveType.X86))
          {
            using (Microsoft.Win32.RegistryKey checkKey = localRegistryHive32.OpenSubKey(regPath, writable: false))
            {
              if (checkKey != null)
              {
                Log.WriteInfo("Registry32 key exists '{0}'", regPath);
                retval = checkKey.GetValue(regValueName);
                checkKey.Close();
              }
              else
              {
                Log.WriteInfo("Registry32 key not exists '{0}'", regPath);
              }
            }
          }
        }
      }
      catch
      {
        Log.WriteInfo("Registry32 Exception happened.");
        retval = false;
      }

      Log.WriteInfo("RegistryEx.GetStringValue end ({0})", retval);
      return retval;
    }

  }
}
