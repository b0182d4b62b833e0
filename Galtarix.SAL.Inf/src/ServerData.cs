/*
 * Wraps a server result together with an optional exception for transfer as a data contract, and
 * reading Data rethrows that exception instead of returning the payload. ServerData<T> carries a
 * typed payload and can be built from an untyped ServerData, either directly or through an object.
 * When it is built that way, the exception is copied and the payload is cast to T only when there
 * is no exception.
 */
using System;
using System.Runtime.Serialization;

namespace Galtarix.SAL.Inf {
	//********************************************************************************

	[Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
	[DataContract]
	public class ServerData {
		//********************************************************************************
		[DataMember]
		private object _data;

		//********************************************************************************
		public object Data {
			get {
				if (Exception != null) {
					// Callers that want to inspect a failure without a throw must read Exception
					// first, since this getter never returns the payload while an exception is
					// set.
					throw Exception;
				}
				return _data;
			}
			set {
				_data = value;
			}
		}

		//********************************************************************************
		[DataMember]
		public Exception Exception {
			get;
			set;
		}


		//********************************************************************************
		public ServerData(object data) {
			_data = data;
		}
	}
	//********************************************************************************

	[Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
	[DataContract(Name="ServerData{0}", Namespace = "Galtarix.SAL.Inf")]
	public class ServerData<T> {
		//********************************************************************************
		[DataMember]
		private T _data;

		//********************************************************************************
		public T Data {
			get {
				if (Exception != null) {
					throw Exception;
				}
				return _data;
			}
			set {
				_data = value;
			}
		}

		//********************************************************************************
		[DataMember]
		public Exception Exception {
			get;
			set;
		}

		//********************************************************************************
		public ServerData(T data) {
			_data = data;
		}

		//********************************************************************************
		public ServerData(ServerData data) {
			// The cast throws InvalidCastException if the payload is not a T, and a null payload
			// fails this way when T is a value type. A set exception is copied in place of the
			// payload it hides.
			Exception = data.Exception;
			if (Exception == null) _data = (T)data.Data;
		}

		//********************************************************************************
		public ServerData(object data) {
			// This branch does the same work as the ServerData overload, but for a value whose
			// static type is object.
			if (data is ServerData) {
				var d = data as ServerData;
				Exception = d.Exception;
				if (Exception == null) _data = (T)d.Data;
			} else {
				// A null argument fails here with NullReferenceException.
				var t = data.GetType();
				// A matching full name lets a ServerData type loaded from a different assembly be
				// read through reflection. If the name does not match, nothing is set, so
				// Exception stays null and Data holds default(T).
				if (t.FullName == "Galtarix.SAL.Inf.ServerData") {
					Exception = (Exception)t.GetProperty("Exception").GetValue(data, null);
					if (Exception == null) _data = (T)t.GetProperty("Data").GetValue(data, null);
				}
			}
		}
	}
}
