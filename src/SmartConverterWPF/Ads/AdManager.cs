/*
 * Keeps a list of ad entries read from a property-list file and picks one to show based on usage
 * counts and file types. The single instance, created by a static field initializer, loads a copy
 * saved in the per-user support folder, or else the copy shipped under Resources. It then starts a
 * background refresh that downloads the current list and any new or changed images into that
 * folder. Both paths publish through setAdArray, which swaps the list and the image-version map
 * under the same lock the getters take. getNextAd returns an index that callers pass to getURL,
 * getImage or getName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Security.Policy;
using System.IO;
using PlistCS;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using ShedConverterLib;

namespace SmartConverterWPF.Ads {
	class AdManager {
		private const String SUPPORT_DIRECTORY = "SmartConverter";
		private const String ADS_FILENAME = "ads-smartconverter";
		private const String ADS_DALDEBEX_FILENAME = "ads-smartconverter";
		private const String ADS_URL = "https://download.daldebex.example/scw";
		private const String BASE_PLIST = "ads-smartconverter.plist";
		/// <summary>
		/// Returns the one instance created by the initializer below; the constructor is private.
		/// </summary>
		public static AdManager SharedInstance() { return AdManager.sharedInstance; }
		private static AdManager sharedInstance = new AdManager();
		/// <summary>
		/// One dictionary per ad; stays null until a list is published, which getNextAd reports as
		/// -1.
		/// </summary>
		private List<Dictionary<String, Object>> ads;
		/// <summary>
		/// Image file name to the version it had in the last published list; loadServerAds compares
		/// against it to decide which images to fetch again.
		/// </summary>
		private Dictionary<String, int> imageVersions;
		Random random = new Random();

		/// <summary>
		/// info must hold dest_code and extension, plus adcount or runcount when some ad sets the
		/// matching minimum; a missing key throws KeyNotFoundException. Ads ruled out by their
		/// limits or codes are skipped, and one of the rest is picked at random; if none pass, any
		/// ad may be picked. For example, an ad with minimum-runcount 5 is skipped while info
		/// runcount is 3.
		/// </summary>
		public int getNextAd(Dictionary<String, Object> info) {
			if(ads == null) {
				return -1;
			}
			int index = 0;
			lock(this) {
				List<int> specialChoices = new List<int>();
				int i = -1;
				foreach(Dictionary<String, Object> d in ads) {
					i++;
					int minAdCount = d.ContainsKey("minimum-adcount") ? (int)d["minimum-adcount"] : -1;
					if(minAdCount >= 0 && ((int)info["adcount"]) < minAdCount) {
						continue;
					}
					int minRunCount = d.ContainsKey("minimum-runcount") ? ((int)d["minimum-runcount"]) : -1;
					if(minRunCount >= 0 && ((int)info["runcount"]) < minRunCount) {
						continue;
					}
					String destCode = (String)info["dest_code"];
					// A null code in info, or an ad without the key, does not filter.
					if(destCode != null && d.ContainsKey("dest_code") && !matchCode(destCode, d["dest_code"])) {
						continue;
					}
					String sourceCode = (String)info["extension"];
					if(sourceCode != null && d.ContainsKey("extension") && !matchCode(sourceCode, d["extension"])) {
						continue;
					}
					specialChoices.Add(i);
				}
				if(specialChoices.Count() > 0) {
					index = random.Next(specialChoices.Count());
					index = specialChoices[index];
				} else {
					index = random.Next(ads.Count());
				}
			}
			return index;
		}

		/// <summary>
		/// Indexes at or past the end fall back to the first ad; a negative index, such as the -1
		/// from getNextAd, is not remapped.
		/// </summary>
		public Url getURL(int index) {
			Url url = null;
			lock(this) {
				if(index >= ads.Count()) {
					index = 0;
				}
				String surl = (String)ads[index]["url"];
				url = new Url(surl);
			}
			return url;
		}

		/// <summary>
		/// Joins the ad's image entry to the support folder, where loadServerAds stores downloaded
		/// images.
		/// </summary>
		public String getImage(int index) {
			String path;
			lock(this) {
				if(index >= ads.Count()) {
					index = 0;
				}
				String simagepath = (String)ads[index]["image"];
				path = Path.Combine(supportDirectory(), simagepath);
			}
			return path;
		}

		/// <summary>
		/// Returns the raw image entry, not a full path.
		/// </summary>
		public String getName(int index) {
			String simagepath = null;
			lock(this) {
				if(index >= ads.Count()) {
					index = 0;
				}
				simagepath = (String)ads[index]["image"];
			}
			return simagepath;
		}

		private AdManager() {
			String filePath = Path.Combine(supportDirectory(), BASE_PLIST);
			// Prefers the copy saved by an earlier server refresh over the one installed with the
			// app.
			if(!File.Exists(filePath)) {
				// read installed (base) plist
				String rpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				filePath = Path.Combine(rpath, Path.Combine("Resources", BASE_PLIST));
			}
			if(File.Exists(filePath)) {
				var d = (Dictionary<String, Object>)Plist.readPlist(filePath);
				var a = (List<Object>)d["ads"];
				var runCounts = new List<Dictionary<String, Object>>();
				int i=0;
				foreach(Object b in a) {
					Console.WriteLine("[{0}] = {1}", i++, b.GetType());
					if(b is Dictionary<String, Object>) {
						runCounts.Add((Dictionary<String, Object>)b);
					}
				}
				// An empty list ends construction here, so no background refresh starts; a missing
				// file leaves ads null but still starts it.
				if(runCounts == null || runCounts.Count()==0) {
					handleError();
					return;
				} else {
					this.setAdArray(runCounts);
				}
			}
			{
				// The server fetch runs on a worker thread so construction does not wait on the
				// network.
				BackgroundWorker bw = new BackgroundWorker();
				bw.DoWork += new DoWorkEventHandler(loadServerAds);
				bw.RunWorkerAsync();
			}
		}

		private void loadServerAds(object sender, DoWorkEventArgs e) {
			Url plistUrl = new Url(ADS_URL + "/ads-smartconverter.plist");
			String plist = GetContentFromUrl(plistUrl);
			// GetContentFromUrl returns an empty string on any failure, so network errors end here
			// quietly.
			if(String.IsNullOrEmpty(plist)) {
				Console.WriteLine("No Ads found on server");
				return;
			}
			var encoding = new System.Text.UTF8Encoding();
			// The text is turned back into UTF-8 bytes so the same bytes can be both parsed and
			// written to disk.
			var bytes = encoding.GetBytes(plist);
			var d = (Dictionary<String, Object>)Plist.readPlist(bytes);
			var a = (List<Object>)d["ads"];
			var runCounts = new List<Dictionary<String, Object>>();
			int i=0;
			foreach(Object b in a) {
				Console.WriteLine("[{0}] = {1}", i++, b.GetType());
				if(b is Dictionary<String, Object>) {
					runCounts.Add((Dictionary<String, Object>)b);
				}
			}
			if(runCounts == null || runCounts.Count()==0) {
				Console.WriteLine("No Ads found on server");
				return;
			}
			String filePath = Path.Combine(supportDirectory(), BASE_PLIST);
			// save it to app data directory
			var s = new System.IO.FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, FileShare.ReadWrite);
			s.Write(bytes, 0, bytes.Length);
			s.Close();
			Console.WriteLine("Ads found on server");
			foreach(Dictionary<String, Object> pickList in runCounts) {
				String imageName = (String)pickList["image"];
				String pathToImage = System.IO.Path.Combine(supportDirectory(), imageName);
				// Entries such as ../x.png resolve outside the support folder and are not
				// downloaded.
				if(!isInSupportDirectory(pathToImage)) {
					Console.WriteLine("Skipping image outside support directory: " + imageName);
					continue;
				}
				Console.WriteLine("Checking " + pathToImage);
				// Downloads when the file is missing or its version differs; imageVersions is
				// replaced only by setAdArray below, so this compares against the previously
				// published list.
				if(!File.Exists(pathToImage) || imageVersions == null || !imageVersions.ContainsKey(imageName) || imageVersions[imageName]!=(int)pickList["version"]) {
					var url = new Url(ADS_URL + "/" + imageName);
					Console.WriteLine("Loading " + url.ToString());
					SaveImageFromUrl(url, pathToImage);
				}
			}
			// set the ads info with newer versions
			this.setAdArray(runCounts);
		}

		/// <summary>
		/// Builds the per-user folder path under local application data; the folder is not created
		/// here.
		/// </summary>
		private String supportDirectory() {
			String sub = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
				System.IO.Path.DirectorySeparatorChar + "DaldeBex" + System.IO.Path.DirectorySeparatorChar +
				"SmartConverter";
			return sub;
		}

		private bool isInSupportDirectory(String path) {
			try {
				// The trailing separator stops a sibling folder whose name starts with the same
				// text from passing the prefix test; any path error counts as outside.
				String baseDir = Path.GetFullPath(supportDirectory()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
			} catch(Exception) {
				return false;
			}
		}

		/// <summary>
		/// A null value, or one that is neither a list nor a string, matches everything; a list
		/// matches by Contains and a string by exact, case-sensitive Equals.
		/// </summary>
		private bool matchCode(String code, Object codes) {
			if(codes == null) {
				return true;
			}
			if(codes is System.Collections.IList) {
				System.Collections.IList ca = (System.Collections.IList)codes;
				return ca.Contains(code);
			} else if(codes is String) {
				return ((String)codes).Equals(code);
			}
			return true;
		}

		private void handleError() {
		}

		/// <summary>
		/// Returns the whole response body as UTF-8 text, or the empty string when the request or
		/// read fails.
		/// </summary>
		private String GetContentFromUrl(Url url) {
			String content = "";
			String theUrl = url.Value;
			var request = (HttpWebRequest)WebRequest.Create(theUrl);
			try {
				var response = (HttpWebResponse)request.GetResponse();
				StreamReader sr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8);
				content = sr.ReadToEnd();
				sr.Close();
				response.Close();
			}
			catch(Exception) {
			}
			return content;
		}

		/// <summary>
		/// Copies the response to filename in 5000-byte chunks and returns the byte count, or 0 if
		/// anything fails.
		/// </summary>
		private int SaveImageFromUrl(Url url, String filename) {
			try {
				var request = (HttpWebRequest)WebRequest.Create(url.Value);

				using(var response = (HttpWebResponse)request.GetResponse())
				using(var binaryReader = new BinaryReader(response.GetResponseStream()))
				using(FileStream fileOutStream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) {
					int i, total = 0;
					int size = 5000;
					var inBuffer = new byte[size];
					while((i=binaryReader.Read(inBuffer, 0, size)) > 0) {
						total += i;
						fileOutStream.Write(inBuffer, 0, i);
						Console.WriteLine("{0} :: {1}({2})", filename, i, total);
					}
					return total;
				}
			} catch(Exception e) {
				Console.WriteLine("Unable to load image {0} ({1})", url.Value, e.ToString());
				return 0;
			}
		}

		/// <summary>
		/// Replaces both the list and the version map under the lock the getters use; the list is
		/// copied, but the ad dictionaries are shared. Each entry needs an image key and an int
		/// version key, or the lookup or cast throws.
		/// </summary>
		private void setAdArray(List<Dictionary<String, Object>> adarray) {
			lock(this) {
				this.imageVersions = new Dictionary<string, int>();
				this.ads = new List<Dictionary<String, Object>>(adarray);
				foreach(Dictionary<String, Object> d in adarray) {
					this.imageVersions[(String)d["image"]] = (int)d["version"];
				}
			}
		}
	}
}
