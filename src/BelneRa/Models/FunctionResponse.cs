/*
 * Carries a call's outcome, with a generic variant that hides result behind a typed property.
 */
using System;

namespace BelneRa.Models
{
    public class FunctionResponse
    {
        /// <summary>
        /// Compares status to "ok" ignoring case; a null status throws.
        /// </summary>
        public bool isSuccess { get { return status.Equals("ok", StringComparison.OrdinalIgnoreCase); } }
        public string status { get; set; }
        public object result { get; set; }
        public string RefNo { get; set; }
        public int total { get; set; }
        public string message { get; set; }
    }

    public class FunctionResponse<T> : FunctionResponse
    {
        public new T result { get; set; }

    }
}
