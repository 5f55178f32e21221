using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using CalvaVan.Utility;

namespace CalvaVan.Updater
{
	/// <summary>
	/// Asks the update page for the latest version and downloads its installation file into a
	/// directory. The page answers "url?version=CurrentVersion" with three lines: the latest
	/// version, the size of its file in bytes and the file's address. The file is saved under the
	/// name format with {0} the latest version and {1} the current version. Check and Download
	/// work on a background thread and raise their events there.
	/// </summary>
	public class Updater
	{
		private const int BufferSize = 8192;
		private const int ProgressInterval = 250;

		private string m_url;
		private string m_directory;
		private string m_fileNameFormat;
		private string m_updateUrl;
		private HttpWebRequest m_downloadRequest;
		private bool m_cancel;
		private bool m_installed;

		/// <summary>Raised when a check ends, whether or not it found a newer version.</summary>
		public event EventHandler UpdateFound;
		/// <summary>Raised as a download starts, progresses, fails or is cancelled.</summary>
		public event EventHandler DownloadingUpdate;
		public event EventHandler UpdateDownloaded;

		public Updater(string url, string directory, string fileNameFormat)
		{
			m_url = url;
			m_directory = directory;
			m_fileNameFormat = fileNameFormat;
		}

		public Version CurrentVersion { get; set; }

		/// <summary>Null until a check succeeds.</summary>
		public Version LatestVersion { get; private set; }

		public long LatestUpdateFileSize { get; private set; }

		public long BytesDownloaded { get; private set; }

		public bool IsDownloading { get; private set; }

		public bool IsUpdateAvailable
		{
			get { return LatestVersion != null && LatestVersion > CurrentVersion; }
		}

		/// <summary>
		/// True when the file of the latest version is complete in the directory, also when an
		/// earlier run downloaded it.
		/// </summary>
		public bool IsUpdateDownloaded
		{
			get
			{
				FileInfo file = new FileInfo(FileName);
				return file.Exists && file.Length == LatestUpdateFileSize;
			}
		}

		private string FileName
		{
			get { return Path.Combine(m_directory, string.Format(m_fileNameFormat, LatestVersion, CurrentVersion)); }
		}

		public void Check()
		{
			new Thread(DoCheck) { IsBackground = true }.Start();
		}

		private void DoCheck()
		{
			try
			{
				WebRequest request = WebRequest.Create(UriUtility.AddParameter(m_url, "version", CurrentVersion));
				using (WebResponse response = request.GetResponse())
				using (StreamReader reader = new StreamReader(response.GetResponseStream()))
				{
					Version version = new Version(reader.ReadLine().Trim());
					long size = long.Parse(reader.ReadLine().Trim());
					m_updateUrl = reader.ReadLine().Trim();
					LatestUpdateFileSize = size;
					LatestVersion = version;
				}
			}
			catch (Exception ex)
			{
				// A failed check leaves the earlier result; the next check tries again.
				Trace.WriteLine("Update check failed: " + ex.Message);
			}
			Raise(UpdateFound);
		}

		public void Download()
		{
			m_cancel = false;
			BytesDownloaded = 0;
			IsDownloading = true;
			new Thread(DoDownload) { IsBackground = true }.Start();
		}

		private void DoDownload()
		{
			string fileName = FileName;
			bool done = false;
			try
			{
				Raise(DownloadingUpdate);
				m_downloadRequest = (HttpWebRequest)WebRequest.Create(m_updateUrl);
				using (WebResponse response = m_downloadRequest.GetResponse())
				using (Stream input = response.GetResponseStream())
				using (FileStream output = File.Create(fileName))
				{
					byte[] buffer = new byte[BufferSize];
					int read;
					int lastProgress = Environment.TickCount;
					while (!m_cancel && (read = input.Read(buffer, 0, buffer.Length)) > 0)
					{
						output.Write(buffer, 0, read);
						BytesDownloaded += read;
						if (Environment.TickCount - lastProgress >= ProgressInterval)
						{
							lastProgress = Environment.TickCount;
							Raise(DownloadingUpdate);
						}
					}
				}
				done = !m_cancel && BytesDownloaded == LatestUpdateFileSize;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Update download failed: " + ex.Message);
			}
			m_downloadRequest = null;
			if (!done && File.Exists(fileName))
				File.Delete(fileName);
			IsDownloading = false;
			Raise(done ? UpdateDownloaded : DownloadingUpdate);
		}

		public void CancelDownload()
		{
			m_cancel = true;
			HttpWebRequest request = m_downloadRequest;
			if (request != null)
				request.Abort();
		}

		/// <summary>
		/// Opens the downloaded file, which the device installs. Does nothing without a complete
		/// file, or when this run has already opened it.
		/// </summary>
		public void Install()
		{
			if (!IsUpdateDownloaded || m_installed)
				return;
			m_installed = true;
			Process.Start(FileName, null);
		}

		private void Raise(EventHandler handler)
		{
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
	}
}
