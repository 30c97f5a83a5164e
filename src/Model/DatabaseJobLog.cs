/*
 * Turns job responses into log rows, copying each response's date, success flag, error message and
 * time taken, along with the job name and this server's GUID.
 */
using Scheduler.Helper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Scheduler.Model
{
	public class DatabaseJobLog
	{
		public Int64 Id { get; set; }
		public DateTime CompletedDateTime { get; set; }
		public string ServerGuid { get; set; }
		public string JobName { get; set; }
		public Boolean IsSuccessful { get; set; }
		public string Message { get; set; }
		public long TimeTaken { get; set; }

		/// <summary>
		/// Id is not set here and stays 0.
		/// </summary>
		public DatabaseJobLog(string functionName, ResponseVM response)
		{
			CompletedDateTime = response.Date;
			ServerGuid = Utility.ServerGUID;
			JobName = functionName;
			IsSuccessful = response.IsSuccessful;
			Message = response.ErrorMessage;
			TimeTaken = response.TimeTaken;
		}

		/// <summary>
		/// One row per response, in input order; an empty sequence gives an empty list.
		/// </summary>
		public static List<DatabaseJobLog> CreateList(string functionName, IEnumerable<ResponseVM> responses) =>
			responses.Select(response => new DatabaseJobLog(functionName, response)).ToList();
	}
}
