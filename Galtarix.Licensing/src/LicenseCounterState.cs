/*
 * Holds one counter record: a slot number, a limit, a current count and a GUID key. Each value is
 * a plain read/write property over a private field.
 */
using System;
using System.Data.SqlClient;
using Galtarix.Licensing.SharedData;
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling.Data;

namespace Galtarix.Licensing {
    internal class LicenseCounterState {
        private int _slot;

        private long _limit;

        private long _current;

        private Guid _key;

        public int Slot {
            get {
                return this._slot;
            }
            set {
                this._slot = value;
            }
        }

        public long Limit {
            get {
                return this._limit;
            }
            set {
                this._limit = value;
            }
        }

        /// <summary>
        /// Current is not checked against Limit, so it can go above the limit or below zero unless
        /// callers prevent it.
        /// </summary>
        public long Current {
            get {
                return this._current;
            }
            set {
                this._current = value;
            }
        }

        public Guid Key {
            get {
                return this._key;
            }
            set {
                this._key = value;
            }
        }
    }
}
