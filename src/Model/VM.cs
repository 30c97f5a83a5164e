/*
 * Shared result and helper types for the scheduler. ExceptionVM copies an exception's details into
 * its own settable properties, and ResponseVM records an operation's outcome and time stamp.
 * APIResponseVM and ODataResponse<T> shape API payloads. The dictionary subclasses replace the
 * indexer, so reading a missing key returns null or default instead of throwing, and writing adds
 * or overwrites.
 */
using Scheduler.DatabaseModel;
using Scheduler.EnumModel;
using Scheduler.Helper;
using Scheduler.Service;
using System;
using System.Collections.Generic;
using Telegram.Bot;

namespace Scheduler.Model
{
    public class ExceptionVM : Exception
    {
        /// <summary>
        /// These hide the base Exception members of the same names, so reading Message or
        /// StackTrace through an Exception reference gives the base values, not these copies.
        /// </summary>
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public string ExtraInformation { get; set; }
        public object ExtraObjects { get; set; }

        public ExceptionVM()
        {

        }

        public ExceptionVM(Exception e, Object ExtraObj = null)
        {
            // With a null exception every property stays null, including ExtraObjects.
            if (e != null)
            {
                Message = e.Message;
                StackTrace = e.StackTrace;
                // Only the first inner exception's message is kept; without one, this is an empty
                // string.
                ExtraInformation = e.InnerException != null ? e.InnerException.Message : "";
                ExtraObjects = ExtraObj;
            }
        }

        public static ExceptionVM Create(Exception e, Object ExtraObj = null)
        {
            return new ExceptionVM(e, ExtraObj);
        }
    }

    /* class for information of each operation */
    public class ResponseVM
    {
        public bool IsSuccessful { get; set; }
        public string ErrorMessage { get; set; }
        public object ExtraInformation { get; set; }
        public Exception ExceptionObj { get; set; }
        public DateTime Date { get; set; }
        public long TimeTaken { get; set; }

        public ResponseVM()
        {
            // Both constructors stamp the creation time in UTC; TimeTaken stays 0 until a caller
            // sets it.
            Date = DateTime.UtcNow;
        }
        
        public ResponseVM(bool isSuccessful, string message, Exception exception = null)
        {
            IsSuccessful = isSuccessful;
            ErrorMessage = message;
            ExceptionObj = exception;
            Date = DateTime.UtcNow;
        }

        public static ResponseVM CreateSuccess(string message = null)
        {
            return new ResponseVM(true, message);
        }
        
        public static ResponseVM CreateFail(string message, Exception exception = null)
        {
            return new ResponseVM(false, message, exception);
        }

        public static ResponseVM CreateFail(Exception exception)
        {
            // Reads exception.Message, so a null exception throws NullReferenceException.
            return new ResponseVM(false, exception.Message, exception);
        }

        public string GetLogText()
        {
            return "Success = " + IsSuccessful + " ; Message = " + ErrorMessage + " ; TimeTaken = " + TimeTaken + " ; Date = "+ Date.ToString("yyyy-MM-dd HH:mm:ss")+";";
        }
    }

    public class APIResponseVM
    {
        public int Status { get; set; }
        public string Error { get; set; }
        public object Data { get; set; }

        public string Message { get; set; }
    }

    public class ODataResponse<T>{
        public List<T> Value { get; set; }
    }

    /* class for job schedule logging */
    public class JobScheduleLogVM : Dictionary<string, List<ResponseVM>>
    {
        /// <summary>
        /// Declared with new, so the null-on-missing read applies only through a JobScheduleLogVM
        /// reference; through a Dictionary reference the base indexer still throws
        /// KeyNotFoundException.
        /// </summary>
        public new List<ResponseVM> this[string key]
        {
            get
            {
                return ContainsKey(key) ? base[key] : null;
            }
            set
            {
                if (ContainsKey(key))
                    base[key] = value;
                else
                    this.Add(key, value);
            }
        }
    }

    /* class for store query to send to database */
    public class SQLQueryVM
    {
        public string Command { get; set; }
        public Dictionary<string, object> SQLParameter { get; set; }
    }

    /* class for miscellaneous object that is used in scheduler */
    public class SchedulerMISCDictionary : Dictionary<string, object>
    {
        public new object this[string key]
        {
            get
            {
                return ContainsKey(key) ? base[key] : null;
            }
            set
            {
                if (ContainsKey(key))
                    base[key] = value;
                else
                    Add(key, value);
            }
        }

        public T GetData<T>(string key)
        {
            object data = this[key];
            // A missing key and a stored null both become default(T): GetData<int> on an absent
            // key returns 0, and a reference type gives null. A stored value of another type
            // throws InvalidCastException.
            if (data == null)
                data = default(T);
            return (T)data; 
        }

    }

    public class SchedulerMISCDictionary<T> : Dictionary<string, T>
    {
        public new T this[string key]
        {
            get
            {
                // Missing keys give default(T), such as 0 for int; the setter adds or replaces
                // like the non-generic version.
                return ContainsKey(key) ? base[key] : default(T);
            }
            set
            {
                if (ContainsKey(key))
                    base[key] = value;
                else
                    base.Add(key, value);
            }
        }

    }
}
