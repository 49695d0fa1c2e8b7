/*
 * Two LINQ to SQL contexts each hold a set of single-string rows, one for email addresses and one
 * for phone numbers. Each row is keyed by the string itself. Each context guards its table and its
 * submit with its own per-instance lock, and GetAddressLock exposes that lock so callers can group
 * several calls. Add and Remove only queue changes; nothing reaches the database until
 * SubmitChanges runs. On a conflict, SubmitChanges lets the database values win and retries once.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace Fendelix.Phone.Core
{
    [Table]
    public class SqlString
    {
        /// <summary>
        /// The string is the primary key, at most 100 characters and never null, so a value appears
        /// at most once in a table.
        /// </summary>
        [Column(IsPrimaryKey = true, DbType = "NVarChar(100) NOT NULL", CanBeNull = false, AutoSync=AutoSync.OnInsert, IsDbGenerated = false)]
        public string String { get; set; }
    }

    public class EmailsDataContext : DataContext
    {
        public Table<SqlString> Emails;
        /// <summary>
        /// One lock per instance, unlike the static lock in the contact context.
        /// </summary>
        private object _addressLock = new object();

        public EmailsDataContext(string connectionString) : base(connectionString) { }

        public object GetAddressLock()
        {
            return this._addressLock;
        }

        public bool EmailContains(SqlString email)
        {
            lock (this._addressLock)
            {
                return this.Emails.Contains(email);
            }
        }

        public void AddEmail(SqlString email)
        {
            lock (this._addressLock)
            {
                this.Emails.InsertOnSubmit(email);
            }
        }

        public void RemoveEmail(SqlString email)
        {
            lock (this._addressLock)
            {
               
                this.Emails.DeleteOnSubmit(email);

            }
        }

        /// <summary>
        /// Only a ChangeConflictException is caught on the first attempt, so any other failure
        /// reaches the caller. After a conflict, each entry takes the database values and a single
        /// retry runs, and any failure of that retry is swallowed.
        /// </summary>
        public void SubmitChanges()
        {
            lock (this._addressLock)
            {
                try
                {
                    base.SubmitChanges(ConflictMode.ContinueOnConflict);

                }
                catch (ChangeConflictException e)
                {
                    foreach (ObjectChangeConflict conflict in this.ChangeConflicts)
                    {
                        conflict.Resolve(RefreshMode.OverwriteCurrentValues);
                    }

                    try
                    {
                        base.SubmitChanges(ConflictMode.ContinueOnConflict);
                    }
                    catch (Exception ee)
                    {
                    }
                }
            }

        }
    }

    /// <summary>
    /// Same pattern as the email context, applied to phone numbers.
    /// </summary>
    public class PhoneNumbersDataContext : DataContext
    {
        public Table<SqlString> PhoneNumbers;
        private object _addressLock = new object();

        public PhoneNumbersDataContext(string connectionString) : base(connectionString) { }

        public object GetAddressLock()
        {
            return this._addressLock;
        }

        public bool PhoneNumberContains(SqlString phone)
        {
            lock (this._addressLock)
            {
                return this.PhoneNumbers.Contains(phone);
            }
        }

        public void AddPhoneNumber(SqlString phone)
        {
            lock (this._addressLock)
            {
                this.PhoneNumbers.InsertOnSubmit(phone);
            }
        }

        public void RemovePhoneNumber(SqlString phone)
        {
            lock (this._addressLock)
            {

                this.PhoneNumbers.DeleteOnSubmit(phone);

            }
        }

        /// <summary>
        /// Works like the email version: other exceptions from the first attempt propagate, and a
        /// failed retry after conflict resolution is swallowed.
        /// </summary>
        public void SubmitChanges()
        {
            lock (this._addressLock)
            {
                try
                {
                    base.SubmitChanges(ConflictMode.ContinueOnConflict);
                }
                catch (ChangeConflictException e)
                {
                    foreach (ObjectChangeConflict conflict in this.ChangeConflicts)
                    {
                        conflict.Resolve(RefreshMode.OverwriteCurrentValues);
                    }

                    try
                    {
                        base.SubmitChanges(ConflictMode.ContinueOnConflict);
                    }
                    catch (Exception ee)
                    {
                    }
                }
            }
        }
    }
}
