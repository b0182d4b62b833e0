/*
 * Login data, an install check and REST URL probing. LoginModel keeps its password in a
 * SecureString. CheckInstall reports whether a COM class is registered in the 64-bit or 32-bit
 * registry view. TestUrl sorts a URL into unreachable, authentication failed or success using
 * OTREST, and TestAndGuessUrl retries with the API version path appended.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices.ComTypes;
using System.Security;

namespace EC
{
	public class LoginModel
	{
		public string ServerUri { get; set; }
		public string UserName { get; set; }
		public string Password {
			get {
				// Each read copies the secure contents into a new plain string via
				// NetworkCredential.
				return new System.Net.NetworkCredential(string.Empty, password).Password;
			}
			set {
				// Old characters are cleared first; a null value throws at ToCharArray.
				password.Clear();
				foreach (var c in value.ToCharArray()) { 
					password.AppendChar(c);
				}
			}
		}

		private SecureString password = new SecureString();
		
	}

	public static class Utils
	{
		public static bool CheckInstall(TraceSource Log, int LogID)
		{
			Log.TraceData(TraceEventType.Verbose, LogID, "CheckInstall in");
			string valPath = @"CLSID\{DB06789A-924B-4833-B100-5B5B8FA811CC}\InprocServer32";
			RegistryKey key = null;
			RegistryKey key64 = null;
			try
			{
				// The base key is disposed at once, while the opened subkey stays alive until the
				// finally block.
				using (var classesRoot64 = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64)) key64 = classesRoot64.OpenSubKey(valPath);
				if (key64 != null)
				{
					var dllPath = key64.GetValue("", "") as string;
					Log.TraceData(TraceEventType.Information, LogID, "64 bit ECSDK.dll path: " + dllPath);
				}
				using (var classesRoot32 = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32)) key = classesRoot32.OpenSubKey(valPath);
				if (key != null)
				{
					var dllPath = key.GetValue("", "") as string;
					Log.TraceData(TraceEventType.Information, LogID, "32 bit ECSDK.dll path: " + dllPath);
				}
			}
			catch(Exception ex)
			{
				Log.TraceEvent(TraceEventType.Error, LogID, "Exception while CheckInstall() " + ex.Message);
			}
			finally { key?.Dispose(); key64?.Dispose(); }
			Log.TraceData(TraceEventType.Verbose, LogID, "CheckInstall out");
			// The references outlive their disposal, so this means "found in either view"; an
			// exception in the 64-bit lookup skips the 32-bit one.
			return key != null || key64!=null;
		}

		public enum URLTEST_RESULT
		{
			Success = 0,
			NoRestApi = 1,
			AuthenticationFailed = 2,
		}

		/// <summary>
		/// Any ping failure yields NoRestApi; any failure in Init or GetCurrentUser yields
		/// AuthenticationFailed, and Success requires a non-null user.
		/// </summary>
		public static URLTEST_RESULT TestUrl(string RestUrl, string User, string Password)
		{
			var api = new OTREST(RestUrl, User, Password);
			try
			{
				api.Ping();
			}
			catch
			{
				return URLTEST_RESULT.NoRestApi;
			}
			try
			{
				api.Init();
				if (api.GetCurrentUser() != null)
					return URLTEST_RESULT.Success;
				return URLTEST_RESULT.AuthenticationFailed;
			}
			catch
			{
			}
			return URLTEST_RESULT.AuthenticationFailed;
		}

		public static URLTEST_RESULT TestAndGuessUrl(ref string RestUrl, string User, string Password)
		{
			// Strips spaces, tabs and both slash kinds from each end, e.g. " x/api/ " becomes
			// "x/api", and the retry then tries "x/api/v1".
			string tmp = RestUrl.Trim(" \t/\\".ToCharArray());
			URLTEST_RESULT result = TestUrl(tmp, User, Password);
			// AuthenticationFailed still means the ping answered, so the URL is kept and the
			// search stops.
			if (result == URLTEST_RESULT.Success || result == URLTEST_RESULT.AuthenticationFailed)
			{
				RestUrl = tmp;
				return result;
			}
			if (tmp.EndsWith("/api"))
			{
				tmp = tmp + "/v1";
			}
			else
			{
				tmp = tmp + "/api/v1";
			}
			result = TestUrl(tmp, User, Password);
			if (result == URLTEST_RESULT.Success || result == URLTEST_RESULT.AuthenticationFailed)
			{
				RestUrl = tmp;
				return result;
			}
			// After two NoRestApi results, RestUrl keeps the caller's original, untrimmed value.
			return result;
		}
	}
}
