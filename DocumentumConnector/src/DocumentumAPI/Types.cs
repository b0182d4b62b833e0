/*
 * Defines serializable, COM-visible data objects passed by value: a document record with an
 * attribute map and derived size, read-only and retrieval checks; an immutable cabinet name with a
 * privacy flag; and login strings. The password is held in a SecureString and copied into a plain
 * field only while the object is being serialized.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

namespace DocumentumAPI
{
	[ComVisible(true)]
	[Guid("1E4F44A6-2647-4bf5-A1EA-12D031DDEC05")]
	[Serializable]
	public class DocumentumDocument
	{
		/// <summary>
		/// Every constructor leaves DocumentID empty, so IsRetrieved stays false until an id is
		/// assigned. DosExtension is left null and CurrentUserPermission zero.
		/// </summary>
		public DocumentumDocument(string docName, string docType, string documentFormat, string cabinetFolderPath, string filePath)
		{
			DocumentID = string.Empty;
			CabinetFolderPath = cabinetFolderPath;
			DocumentFormat = documentFormat;
			this.DocType = docType;
			FilePath = filePath;
			DocName = docName;
			this.Attributes = new Dictionary<string, string>();
		}
		public DocumentumDocument(string filePath)
		{
			DocumentID = string.Empty;
			CabinetFolderPath = string.Empty;
			DocumentFormat = string.Empty;
			this.DocType = string.Empty;
			FilePath = filePath;
			DocName = string.Empty;
			this.Attributes = new Dictionary<string, string>();
		}
		public DocumentumDocument()
		{
			DocumentID = string.Empty;
			CabinetFolderPath = string.Empty;
			DocumentFormat = string.Empty;
			this.DocType = string.Empty;
			FilePath = string.Empty;
			DocName = string.Empty;
			this.Attributes = new Dictionary<string, string>();
		}

		public string DocumentID { get; set; }
		public string CabinetFolderPath { get; set; }
		public string DocumentFormat { get; set; }
		public string DocType { get; set; }
		public string FilePath { get; set; }
		public string DocName { get; set; }
		public string DosExtension { get; set; }
		public int CurrentUserPermission { get; set; }
		public Dictionary<string, string> Attributes { get; set; }
		public int Size
		{
			get
			{
				// Looks up the size attribute under the name DocumentumAPIFull maps it to, then
				// parses the string. A missing key throws KeyNotFoundException, a null value gives
				// 0, and non-numeric text throws FormatException.
				return Convert.ToInt32(Attributes[DocumentumAPIFull.DocAttributeNames[(int)DocumentumAPIFull.DocAttributes.DD_ATTR_SIZE]]);
			}
		}

		public bool IsReadOnly
		{
			get
			{
				// Any level below Write, including the default of zero, reads as read-only.
				return CurrentUserPermission < (int)DocumentumAPIFull.DFPermissions.Write;
			}
		}

		public bool IsRetrieved
		{
			get
			{
				return !String.IsNullOrEmpty(DocumentID);
			}
		}
	}

	[ComVisible(true)]
	[Guid("1988BDF6-2051-41ce-94A4-34FEB29E0AB4")]
	[Serializable]
	public class CabinetInfo
	{
		/// <summary>
		/// Both fields are assigned only in the constructor, so a cabinet never changes once built.
		/// </summary>
		private string m_name;
		private bool m_isPrivate;

		public CabinetInfo(string name, bool isPrivate)
		{
			m_name = name;
			m_isPrivate = isPrivate;
		}

		public string Name
		{
			get
			{
				return m_name;
			}
		}

		public bool IsPrivate
		{
			get
			{
				return m_isPrivate;
			}
		}
	}

	[ComVisible(true)]
	[Guid("9C0C4176-C126-4df9-B9F4-D0646EB390E1")]
	[Serializable]
	public class AuthenticationStrings
	{
		public string docbase { get; set; }
		public string domain { get; set; }
		public string user { get; set; }
		public string password
		{
			get
			{
				// Extracts the plain text from the SecureString through NetworkCredential,
				// producing a new string on every get.
				return new System.Net.NetworkCredential(String.Empty, _password).Password;
			}
			set
			{
				_password.Clear();
				foreach(char c in value)
				{
					_password.AppendChar(c);
				}
			}
		}
		[NonSerialized]
		private System.Security.SecureString _password = new System.Security.SecureString();
		// A secure string does not serialize, so the password is carried in this field while the
		// object is passed by value.
		private string _serializedPassword;

		[System.Runtime.Serialization.OnSerializing]
		private void OnSerializing(System.Runtime.Serialization.StreamingContext context) { _serializedPassword = password; }

		/// <summary>
		/// Clears the plain copy once serialization finishes, so the text does not linger in the
		/// field.
		/// </summary>
		[System.Runtime.Serialization.OnSerialized]
		private void OnSerialized(System.Runtime.Serialization.StreamingContext context) { _serializedPassword = null; }

		[System.Runtime.Serialization.OnDeserialized]
		private void OnDeserialized(System.Runtime.Serialization.StreamingContext context) { _password = new System.Security.SecureString(); password = _serializedPassword; _serializedPassword = null; }

		public bool result { get; set; }
	}
}
