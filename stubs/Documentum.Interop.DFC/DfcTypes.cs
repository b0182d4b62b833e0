// Stand-in for DFC (Documentum Foundation Classes) and its repository: the interop types that the
// connector uses but DocumentumConnector/src/Documentum/Interop/DFC does not declare. Plain managed
// interfaces; the implementations are in the other files of this folder.
using System;
using System.Runtime.InteropServices;

namespace Documentum.Interop.DFC
{
    /// <summary>
    /// Shadows System.Runtime.InteropServices.TypeIdentifierAttribute for the interface files compiled
    /// into this assembly. A type carrying the real attribute is a "NoPIA local type": the C# compiler
    /// of every assembly that references this one hides it (CS0234) or asks for the primary interop
    /// assembly (CS1748), so the connector could not name IDfId, IDfCollection, ... at all. Names
    /// declared in the enclosing namespace win over using-directives, so [TypeIdentifier] in those
    /// unchanged files binds to this class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Delegate)]
    internal sealed class TypeIdentifierAttribute : Attribute
    {
        public TypeIdentifierAttribute()
        {
        }

        public TypeIdentifierAttribute(string scope, string identifier)
        {
        }
    }

    /// <summary>DFC value types, as returned by getTypeAttrDataType and getAttrDataType.</summary>
    public enum tagDfValueTypes
    {
        DF_UNDEFINED = -1,
        DF_BOOLEAN = 0,
        DF_INTEGER = 1,
        DF_STRING = 2,
        DF_ID = 3,
        DF_TIME = 4,
        DF_DOUBLE = 5
    }

    /// <summary>Query types for IDfQuery.execute (an int parameter).</summary>
    public static class tagDfQueryTypes
    {
        public const int DF_READ_QUERY = 0;
        public const int DF_QUERY = 1;
        public const int DF_CACHE_QUERY = 2;
        public const int DF_EXECREAD_QUERY = 3;
        public const int DF_EXEC_QUERY = 4;
        public const int DF_APPLY = 5;
    }

    /// <summary>Version choice for IDfCheckinOperation.setCheckinVersion (an int parameter).</summary>
    public static class tagDfCheckinMinorMajorTypes
    {
        public const int DF_CHECKIN_NEXT_MAJOR = 0;
        public const int DF_CHECKIN_NEXT_MINOR = 1;
        public const int DF_CHECKIN_SAME_VERSION = 2;
    }

    /// <summary>A DFC error. Thrown as a COMException, the way DFC's errors reach COM callers.</summary>
    public class DfException : COMException
    {
        public DfException(string messageId, string message)
            : base("[" + messageId + "] " + message, unchecked((int)0x80040001))
        {
            MessageId = messageId;
        }

        public string MessageId { get; }
    }

    public interface IDfTypedObject
    {
        IDfId getObjectId();
        string getString(string attrName);
        bool getBoolean(string attrName);
        int getInt(string attrName);
        double getDouble(string attrName);
        IDfId getId(string attrName);
        IDfTime getTime(string attrName);
        int getValueCount(string attrName);
        string getRepeatingString(string attrName, int index);
        IDfId getRepeatingId(string attrName, int index);
        string getAllRepeatingStrings(string attrName, string separator);
        int getAttrCount();
        int findAttrIndex(string attrName);
        bool hasAttr(string attrName);
        int getAttrDataType(string attrName);
        bool isAttrRepeating(string attrName);
    }

    public interface IDfClientX
    {
        IDfClient getLocalClient();
        IDfClientRegistry getClientRegistry();
        IDfLoginInfo getLoginInfo();
        IDfQuery getQuery();
        IDfProperties getProperties();
        IDfList getList();
        IDfId getId(string id);
        IDfFile getFile(string filePath);
        IDfCheckoutOperation getCheckoutOperation();
        IDfCheckinOperation getCheckinOperation();
        IDfCancelCheckoutOperation getCancelCheckoutOperation();
        IDfExportOperation getExportOperation();
        IDfImportOperation getImportOperation();
    }

    public interface IDfOperation
    {
        IDfOperationNode add(object newObject);
        bool execute();
        IDfList getErrors();
        void resetErrors();
        void abort();
        IDfList getNodes();
    }

    public interface IDfOperationNode
    {
        object getObject();
        IDfId getObjectId();
        string getFilePath();
    }

    public interface IDfCheckoutNode : IDfOperationNode
    {
    }

    public interface IDfCancelCheckoutNode : IDfOperationNode
    {
    }

    public interface IDfValidator
    {
        bool hasValueAssistance(string attrName);
        IDfProperties getValueAssistanceDependencies(string attrName);
        IDfValueAssistance getValueAssistance(string attrName, IDfProperties dependentValues);
    }

    public interface IDfValueAssistance
    {
        IDfList getActualValues();
        string getDisplayValue(string actualValue);
        bool isListComplete();
    }

    public interface IDfVersionPolicy
    {
        string getNextMajorLabel();
        string getNextMinorLabel();
        string getSameLabel();
    }
}
