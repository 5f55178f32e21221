using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CalvaVan.Utility
{
	/// <summary>
	/// Stores exceptions as text files in a directory (the name format's {0} is the time) and
	/// later posts them with Fields to the report page, one request per file. The date of the
	/// last report that sent files is kept beside them, in the name format with {0} "last report"
	/// and the extension ".date".
	/// </summary>
	public class ErrorReporter
	{
		private string m_url;
		private string m_directory;
		private string m_fileNameFormat;
		private string m_dateFileName;

		public ErrorReporter(string url, string directory, string fileNameFormat)
		{
			m_url = url;
			m_directory = directory;
			m_fileNameFormat = fileNameFormat;
			Fields = new Dictionary<string, string>();
			m_dateFileName = Path.ChangeExtension(Path.Combine(directory, string.Format(fileNameFormat, "last report")), ".date");
			if (File.Exists(m_dateFileName))
				LastReportDate = DateTime.Parse(File.ReadAllText(m_dateFileName).Trim());
		}

		/// <summary>Sent with every report, and written into every stored file.</summary>
		public Dictionary<string, string> Fields { get; private set; }

		public bool IsReporting { get; private set; }

		/// <summary>DateTime.MinValue until a report has sent files.</summary>
		public DateTime LastReportDate { get; private set; }

		public void Store(Exception ex)
		{
			StringBuilder text = new StringBuilder();
			foreach (KeyValuePair<string, string> field in Fields)
				text.AppendFormat("{0}: {1}\r\n", field.Key, field.Value);
			text.AppendFormat("Date: {0:s}\r\n\r\n{1}\r\n", DateTime.Now, ex);
			string name = string.Format(m_fileNameFormat, DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff"));
			File.WriteAllText(Path.Combine(m_directory, name), text.ToString());
		}

		/// <summary>
		/// Sends the stored files on a background thread. Files that fail to go out stay for the
		/// next report.
		/// </summary>
		public void Report()
		{
			IsReporting = true;
			new Thread(DoReport) { IsBackground = true }.Start();
		}

		private void DoReport()
		{
			try
			{
				bool sent = false;
				string pattern = string.Format(m_fileNameFormat, "*");
				foreach (string fileName in Directory.GetFiles(m_directory, pattern))
				{
					Dictionary<string, string> fields = new Dictionary<string, string>(Fields);
					fields["Report"] = File.ReadAllText(fileName);
					Post(m_url, fields);
					File.Delete(fileName);
					sent = true;
				}
				if (sent)
				{
					LastReportDate = DateTime.Today;
					File.WriteAllText(m_dateFileName, LastReportDate.ToString("yyyy-MM-dd"));
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Error report failed: " + ex.Message);
			}
			IsReporting = false;
		}

		/// <summary>Posts the fields as a form and reads the answer to the end.</summary>
		internal static void Post(string url, IDictionary<string, string> fields)
		{
			StringBuilder form = new StringBuilder();
			foreach (KeyValuePair<string, string> field in fields)
				form.AppendFormat("{0}{1}={2}", form.Length > 0 ? "&" : "", Uri.EscapeDataString(field.Key), Uri.EscapeDataString(field.Value));
			byte[] data = Encoding.UTF8.GetBytes(form.ToString());

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			request.ContentLength = data.Length;
			using (Stream stream = request.GetRequestStream())
				stream.Write(data, 0, data.Length);
			using (WebResponse response = request.GetResponse())
			using (StreamReader reader = new StreamReader(response.GetResponseStream()))
				reader.ReadToEnd();
		}
	}
}
