/*
 * Data shapes for counting data: a directory listing entry that can nest child entries, and hourly
 * in and out counts paired with the camera they belong to.
 */
using System;
using System.Collections.Generic;

namespace Scheduler.Model
{
	class BrickstreamCountingDataModel
	{
		public struct DirectoryItem
		{
			public Uri BaseUri { get; set; }
			/// <summary>
			/// Joins the text of BaseUri and Name with a slash, so a BaseUri whose text already
			/// ends in a slash gives two slashes. Because DirectoryItem is a struct, copying it
			/// copies the Items reference, and both copies share one list.
			/// </summary>
			public string AbsolutePath => $"{BaseUri}/{Name}";
			public DateTime DateCreated { get; set; }
			public bool IsDirectory { get; set; }
			public string Name { get; set; }
			public string FullPath { get; set; }
			public string BrickstreamSerial { get; set; }
			public List<DirectoryItem> Items { get; set; }
		}

		public class FFCountingHourlyValueViewModel
		{
			public CameraData cameraData { get; set; }
			public List<CountingHourlyValue> data { get; set; }
		}

		public class CameraData
		{
			public string CompanyCode { get; set; }
			public string CameraName { get; set; }
			public string Serial { get; set; }
			public double Offset { get; set; }
		}

		public class CountingHourlyValue
		{
			public long timestamp { get; set; }
			public int invalue { get; set; }
			public int outvalue { get; set; }
			public int status { get; set; }
			public int? IsActive { get; set; }
			public DateTime LocalTime { get; set; }
		}
	}
}
