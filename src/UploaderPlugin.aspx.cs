/*
 * Bulk-uploads files from a server folder into the CMS global assets tree from an admin page. On
 * the button click it first indexes every media item already under the global assets root by its
 * slash-separated path, then mirrors the source directory tree as CMS folders and queues each file
 * with its target folder. The queued files are saved in batches of parallel tasks. A file whose
 * path matches an indexed item replaces that item's binary, and any other becomes new published
 * media; each is then copied to the backup folder and optionally deleted from the source. Errors
 * and warnings collect in labels, and emptied source directories can be removed at the end.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Blobs;
using EPiServer.Logging;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ViewComposition;
using EPiServer.Shell.WebForms;
using EPiServer.Web;

namespace Jallenor.Episerver.Addons.BulkMediaUploader.Plugins
{
	/// <summary>
	/// Registers the page as an IFrame component in the CMS assets pane, shown only to the listed
	/// roles and reloaded when the edit context changes.
	/// </summary>
	[IFrameComponent(Url = "~/Plugins/UploaderPlugin.aspx",
		ReloadOnContextChange = true,
		KeepUrlOnContextChange = true,
		PlugInAreas = "/episerver/cms/assets",
		Categories = "cms",
		Title = "Bulk media upload",
		AllowedRoles = "Administrators,WebAdmins",
		SortOrder = 201,
		MinHeight = 200,
		MaxHeight = 200)]
	public class UploaderPlugin : ContentWebFormsBase
	{
		#region Declarations
		protected TextBox TxtPathUpload;
		protected CheckBox MediaAssetsInAlphaFolders;
		protected CheckBox DeleteFilesSource;
		protected Button BtnStartUpload;
		/// <summary>
		/// The three generic controls wrap the result, warning and error areas; the warning and
		/// error wrappers are hidden again after a run whose label stayed empty.
		/// </summary>
		protected HtmlGenericControl ProcessResult;
		protected Label LblResult;
		protected HtmlGenericControl LabelWarningList;
		protected Label LblWarning;
		protected HtmlGenericControl LabelFileErrors;
		protected Label LblError;
		/// <summary>
		/// Resolved from the service locator at the start of each upload run, so the helper methods
		/// below depend on BtnStartUpload_Click having set them first.
		/// </summary>
		private IContentRepository _contentRepositoryUploader { get; set; }
		private IContentTypeRepository _contentTypeRepositoryUploader { get; set; }
		private ContentMediaResolver _mediaDataResolverUploader { get; set; }
		private BlobFactory _blobFactoryUploader { get; set; }
		/// <summary>
		/// Source root taken from the text box; SaveFile strips it from each directory path to get
		/// the relative folder used for the lookup key and the backup subfolder.
		/// </summary>
		private string _pathFolder { get; set; }
		private string _pathBackUp { get; set; }
		/// <summary>
		/// When true, files are placed in an extra subfolder named after their upper-cased first
		/// letter, both when matching existing media and when creating new items.
		/// </summary>
		private bool _mediaAssetsInAlphaFolders { get; set; }
		private List<Task> TaskList { get; set; }
		private List<FileToUpload> _fileProcess { get; set; }
		/// <summary>
		/// Source directories with no subdirectories, collected by ProcessDirectories as starting
		/// points for removing emptied folders.
		/// </summary>
		private List<DirectoryInfo> DeepDirectories { get; set; }
		/// <summary>
		/// Maps a media item's path relative to the global assets root, such as "Images/logo.png",
		/// to its content ID; fully built before any upload task starts.
		/// </summary>
		private Dictionary<string, int> _assetsFilesInMediaLibrary = new Dictionary<string, int>();
		private static readonly ILogger _log = LogManager.GetLogger();
		/// <summary>
		/// Guards the error label, which tasks append to concurrently, and the creation of letter
		/// folders.
		/// </summary>
		private static object _lock = new object();
		#endregion

		#region Page_Load
		protected void Page_Load(object sender, EventArgs e)
		{
			// Read on every request, postbacks included, because the click handler checks that
			// this folder exists.
			_pathBackUp = ConfigurationManager.AppSettings["BackUpFolder"];
			if (!IsPostBack) 
			{
				// The configured folder only prefills the text box on first load; a value the user
				// typed survives postbacks.
				_pathFolder = ConfigurationManager.AppSettings["UploadFolder"];
				if(string.IsNullOrEmpty(TxtPathUpload.Text))
				{
					TxtPathUpload.Text = _pathFolder;
				}
			}
		}
		#endregion

		#region Folders/Files Media Methods

		/// <summary>
		/// Walks the CMS folder tree depth first, recording each folder's slash-separated path by
		/// content ID and indexing the media inside it.
		/// </summary>
		private void BuildFolderPath(ContentReference contentReference, Dictionary<int, string> mediaAssetsReferences)
		{
			//get all folder and child from content media assets 			
			var items = _contentRepositoryUploader.GetChildren<ContentFolder>(contentReference);
			var baseMediaAssets = string.Empty;
			var pathFolder = string.Empty;
			foreach (var folder in items)
			{
				//filter if it a RootFolder
				mediaAssetsReferences.TryGetValue(folder.ParentLink.ID, out baseMediaAssets);
				if(!string.IsNullOrEmpty(baseMediaAssets))
				{
					pathFolder = string.Format("{0}/{1}", baseMediaAssets, folder.Name);
				}
				else
				{
					pathFolder = folder.Name;
				}
				//build list of folder
				mediaAssetsReferences.Add(folder.ContentLink.ID, pathFolder);
                //add file reference
                AddAssetFiles(folder.ContentLink, pathFolder);
                BuildFolderPath(folder.ContentLink, mediaAssetsReferences);
			}
		}

        /// <summary>
        /// Adds each media item directly under the given content to the path index; a null or empty
        /// parent path means items at the root are keyed by name alone.
        /// </summary>
        private void AddAssetFiles(ContentReference contentReference, String parentPathFolder)
        {
            int assetId;
            var subMediaAssets = _contentRepositoryUploader.GetChildren<MediaData>(contentReference).ToList();
            foreach (var mediaAsset in subMediaAssets)
			{
                string fullPath;
                if (string.IsNullOrEmpty(parentPathFolder))
                {
                    fullPath = mediaAsset.Name;
                }
                else
                {
                    fullPath = string.Format("{0}/{1}", parentPathFolder, mediaAsset.Name);
                }

                //build list of folder
                lock (_assetsFilesInMediaLibrary)
                {
                    // On a duplicate path the first item found keeps the entry.
                    if (!_assetsFilesInMediaLibrary.TryGetValue(fullPath, out assetId))
                    {
                        _assetsFilesInMediaLibrary.Add(fullPath, mediaAsset.ContentLink.ID);
                    }
                }
			}
		}

		/// <summary>
		/// Matches an existing child folder by exact, case-sensitive name and otherwise creates and
		/// publishes a new one, returning it so its ContentLink can serve as a parent.
		/// </summary>
		private ContentFolder GetOrCreateFolder(string folderName, ContentReference parentLink)
		{
			var mainFolder = ContentRepository.GetChildren<ContentFolder>(parentLink).FirstOrDefault(item => item.Name == folderName);
			if (mainFolder == null)
			{
				ContentFolder newFolder = this._contentRepositoryUploader.GetDefault<ContentFolder>(parentLink);
				newFolder.Name = folderName;
				this._contentRepositoryUploader.Save(newFolder, SaveAction.Publish, AccessLevel.NoAccess);
				return newFolder;
			}
			return mainFolder;
		}
		#endregion

		#region Button Event
		/// <summary>
		/// Runs the whole upload on the request thread: validation, indexing, folder creation,
		/// batched parallel saves, optional cleanup, then the result message.
		/// </summary>
		protected void BtnStartUpload_Click(object sender, EventArgs e)
		{
			LblError.Text = "";
			LblWarning.Text = "";
			LblResult.Text = "";
			LabelFileErrors.Visible = true;
			LabelWarningList.Visible = true;
			// The backup folder must exist as well, because every saved file is copied there.
			if (!string.IsNullOrEmpty(TxtPathUpload.Text)
                && Directory.Exists(TxtPathUpload.Text)
                && Directory.Exists(_pathBackUp))
			{
        DeepDirectories = new List<DirectoryInfo>();
        TaskList = new List<Task>();
        // Run state is reset so nothing from an earlier run leaks into the path index or the work
        // list.
        _assetsFilesInMediaLibrary = new Dictionary<string, int>();
        _pathFolder = TxtPathUpload.Text;
        if (MediaAssetsInAlphaFolders != null)
        {
          _mediaAssetsInAlphaFolders = MediaAssetsInAlphaFolders.Checked;
        }

        _fileProcess = new List<FileToUpload>();
        _contentRepositoryUploader = ServiceLocator.Current.GetInstance<IContentRepository>();
        _contentTypeRepositoryUploader = ServiceLocator.Current.GetInstance<IContentTypeRepository>();
        _mediaDataResolverUploader = ServiceLocator.Current.GetInstance<ContentMediaResolver>();
        _blobFactoryUploader = ServiceLocator.Current.GetInstance<BlobFactory>();
        var directoryInfo = new DirectoryInfo(_pathFolder);
        Dictionary<int, string> mediaAssetsReferences = new Dictionary<int, string>();
        // Only the top level is checked; a tree of empty subfolders passes and yields zero queued
        // files, which the batch loop below handles in one empty pass.
        if ((directoryInfo.GetFiles().Count() == 0) && (directoryInfo.GetDirectories().Count() == 0))
        {
          _log.Error("The source folder is empty");
          AppendResult("The source folder is empty");
        }
        else
        {
          // Root-level media is indexed first with no parent path, then every folder below it.
          AddAssetFiles(SiteDefinition.Current.GlobalAssetsRoot, null);
          BuildFolderPath(SiteDefinition.Current.GlobalAssetsRoot, mediaAssetsReferences);
  				// All CMS folders are created here, before any task starts, so each queued file
  				// already has an existing target folder.
  				ProcessDirectories(SiteDefinition.Current.GlobalAssetsRoot, directoryInfo);
  				ProcessFilesFolders(SiteDefinition.Current.GlobalAssetsRoot, directoryInfo);
  				int fileCont = 0;
          int totalFile = _fileProcess.Count();
  				int group = 0;
  				// A missing setting converts to 0 and is raised to 1, so at least one file is
  				// processed per batch.
  				int ThreadNumber = Convert.ToInt32(ConfigurationManager.AppSettings["NumberThreads"]);
  				if (ThreadNumber < 1)
  				{
  				    ThreadNumber = 1;
  				}
  				// Batches of ThreadNumber files: with 10 files and 4 threads, group is 0, 4 and 8,
  				// the batches hold 4, 4 and 2 files, and fileCont reaches 10 to end the loop.
  				do
  				{
  				    List<Task> taskList = new List<Task>();
  				    for (int i = 0; i < ThreadNumber; i++)
  				    {
  				        int fileIndex = group + i;
  				        if (fileIndex >= totalFile)
  				            break;
  				        FileToUpload param = _fileProcess[fileIndex];
  				        // param is declared inside the loop, so each task captures its own file
  				        // rather than a shared variable.
  				        taskList.Add(Task.Factory.StartNew(() => SaveFile(param)));
  				        fileCont += 1;
  				    }
  				    try
  				    {
  				        // WaitAll returns only after every task in the batch has ended and
  				        // rethrows their failures as an AggregateException, so one failed file is
  				        // reported while later batches still run.
  				        Task.WaitAll(taskList.ToArray());
  				    }
  				    catch (Exception ex)
  				    {
  				        if (ex is AggregateException)
  				        {
  				            foreach (Exception innerEx in (ex as AggregateException).InnerExceptions)
  				            {
  				                AppendResult(innerEx.Message);
  				                _log.Error(string.Format("Error detail inner:{0}", innerEx.Message));
  				            }
  				        }
  				        else
  				        {
  				            AppendResult(ex.Message);
  				            _log.Error(string.Format("Error detail:{0}", ex.Message));
  				        }
  				    }
  				    group += ThreadNumber;
  				}
  				while (fileCont < totalFile);
  				// Starting from each leaf directory, empty folders are removed upward; ones still
  				// holding failed or unprocessed files stay.
  				if (DeleteFilesSource.Checked)
  				{
  					foreach (var d in DeepDirectories)
  					{
              DeleteFolderIfEmpty(d);
  					}
  				}
  				// The error label doubles as the failure flag, since AppendResult is the only
  				// error channel used during the run.
  				if (string.IsNullOrEmpty(LblError.Text))
  				{
  					_log.Information("Upload process completed");
  					LblResult.Text = "Upload process completed";
  					LblResult.ForeColor = System.Drawing.Color.Green;
  				}
  				else
  				{
  					_log.Information("Upload process completed with errors");
  					LblResult.Text = "Upload process completed with errors";
  					LblResult.ForeColor = System.Drawing.Color.Red;
  				}
  			}
  			ProcessResult.Visible = true;
  		}
  		else
  		{
  			// Each failed precondition is reported separately; the backup check runs even when the
  			// source check already failed.
  			if(string.IsNullOrEmpty(TxtPathUpload.Text))
  			{
  				_log.Error("The source folder is empty");
  				AppendResult("The source folder is empty");
  			}
  			else if(!Directory.Exists(TxtPathUpload.Text))
  			{
  				_log.Error("Source folder doesn't exist");
  				AppendResult("Source folder doesn't exist");
  			}
  			if(!Directory.Exists(_pathBackUp))
  			{
  				_log.Error("BackupDirectory folder doesn't exist. Please create the folder in the path defined in the web.config file");
  				AppendResult("BackupDirectory folder doesn't exist. Please create the folder in the path defined in the web.config file");
  			}
  			LblError.ForeColor = System.Drawing.Color.Red;
  		}
  		if(string.IsNullOrEmpty(LblError.Text))
  		{
        LabelFileErrors.Visible = false;
  		}
  		if(string.IsNullOrEmpty(LblWarning.Text))
  		{
        LabelWarningList.Visible = false;
  		}
  		ProcessResult.Visible = true;
  	}
    #endregion
    #region Auxiliar Methods

	  /// <summary>
	  /// Locked because upload tasks call this at the same time; the first message gets leading
	  /// breaks, later ones are joined with a single break.
	  /// </summary>
	  private void AppendResult(string message)
	  {
  		lock (_lock)
  		{
  			if (!string.IsNullOrEmpty(this.LblError.Text))
  			{
  				this.LblError.Text = string.Format("{0} <br /> {1}", this.LblError.Text, message);
  				return;
  			}
  			this.LblError.Text = string.Format("<br /> <br /> {0}", message);
  		}
  	}
  	/// <summary>
  	/// Unlocked, as it is called only from ProcessDirectories on the request thread before any task
  	/// starts.
  	/// </summary>
  	private void AppendResultWarning(string message)
  	{
  		if (!string.IsNullOrEmpty(this.LblWarning.Text))
  		{
  			this.LblWarning.Text = string.Format("{0} <br /> {1}", this.LblWarning.Text, message);
  			return;
  		}
  		this.LblWarning.Text = string.Format("<br /> {0}", message);
  	}
    /// <summary>
    /// Deletes the directory when it holds no files or subdirectories, then repeats on its parent,
    /// stopping at the first non-empty directory or at the source root itself.
    /// </summary>
    private void DeleteFolderIfEmpty(DirectoryInfo dir)
    {
        if (dir.EnumerateFiles().Any() || dir.EnumerateDirectories().Any())
        {
            return;
        }
        if (NormalizePath(dir.FullName) == NormalizePath(TxtPathUpload.Text))
        {
            return;
        }

        DirectoryInfo parent = dir.Parent;
        dir.Delete();
        DeleteFolderIfEmpty(parent);
    }
    
    /// <summary>
    /// Gives a full, upper-cased path without trailing separators, so the root comparison ignores
    /// case and trailing slashes.
    /// </summary>
    private String NormalizePath(String path)
    {
        return Path.GetFullPath(new Uri(path).LocalPath)
                   .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                   .ToUpperInvariant();
    }

		/// <summary>
		/// Mirrors each source subdirectory as a CMS folder under the given reference and queues
		/// its files, recursing depth first; the returned reference is the one passed in.
		/// </summary>
		private ContentReference ProcessDirectories(ContentReference _contentReference, DirectoryInfo directoryInfo)
		{

			foreach (DirectoryInfo d in directoryInfo.GetDirectories())
			{
				var currentContentReference = GetOrCreateFolder(d.Name, _contentReference).ContentLink;
				ProcessFilesFolders(currentContentReference, d);

                if (d.GetDirectories().Count() == 0)
                {
                  DeepDirectories.Add(d);
                }

                // A directory with neither files nor subdirectories still gets its CMS folder, and
                // only a warning is raised.
                if ((d.GetFiles().Count() == 0) && (d.GetDirectories().Count() == 0))
                {
                    AppendResultWarning(string.Format("Directory '{0}' was created empty", d.Name));
                }
                ProcessDirectories(currentContentReference, d);
			}

			return _contentReference;
		}

		/// <summary>
		/// Queues every file directly in the directory with its full directory path and the CMS
		/// folder it belongs in.
		/// </summary>
		private void ProcessFilesFolders(ContentReference _contentReference, DirectoryInfo d)
		{
			foreach (FileInfo fileinformation in d.GetFiles())
			{
				_fileProcess.Add(new FileToUpload{ DirectoryName = d.FullName, Fileinformation = fileinformation, ContentReferenceFile = _contentReference });
			}
		}

		/// <summary>
		/// Reads the whole file into memory in one call, sized by the stream length.
		/// </summary>
		private byte[] FileToByteArray(string pathFileName)
		{
			FileStream fs = new FileStream(pathFileName, FileMode.Open, FileAccess.Read);
			BinaryReader br = new BinaryReader(fs);
            byte[] bytes = br.ReadBytes((Int32)fs.Length);
			br.Close();
			fs.Close();
            return bytes;
		}
		/// <summary>
		/// Uploads one queued file on a worker task: it builds the file's relative CMS path,
		/// updates the matching media or creates new media, then backs up and optionally deletes
		/// the source file.
		/// </summary>
		private void SaveFile(FileToUpload fileToUpload)
		{
			MediaData mediaData;
			var subFolderName = fileToUpload.DirectoryName;
			var fileName = fileToUpload.Fileinformation.Name;
			var arrFile = FileToByteArray(string.Format("{0}/{1}", fileToUpload.Fileinformation.DirectoryName, fileToUpload.Fileinformation.Name));
			var fileExtension = fileToUpload.Fileinformation.Extension;
			var contentRef = fileToUpload.ContentReferenceFile;
      var tempPathFile = string.Empty;
      // With a source root of C:\Upload and a directory C:\Upload\Images\Logos, this yields
      // "Images/Logos"; files in the root yield an empty string.
      subFolderName = subFolderName.Replace(_pathFolder,"").Replace("\\", "/").TrimStart('/');
      if (string.IsNullOrEmpty(subFolderName))
      {
        // With letter folders on, "logo.png" in "Images" is keyed "Images/L/logo.png", matching
        // the path that BuildFolderPath gives an existing letter folder.
        tempPathFile = _mediaAssetsInAlphaFolders ? string.Format("{0}/{1}", fileName.Substring(0, 1).ToUpper(), fileName) : fileName;
      }
      else
      {
        tempPathFile = _mediaAssetsInAlphaFolders ? string.Format("{0}/{1}/{2}", subFolderName, fileName.Substring(0, 1).ToUpper(), fileName) : string.Format("{0}/{1}", subFolderName, fileName);
      }

      int mediaAssetId = 0;

      //Add check for file upload restrictions
      if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(fileExtension))
      {
      // The media type is chosen by file extension; an extension without a matching content type
      // is reported as an error and the file stays in the source.
      Type type = _mediaDataResolverUploader.GetFirstMatching(fileExtension);
      var contentType = _contentTypeRepositoryUploader.Load(type);

      if (contentType != null)
      {
				// Read without a lock, since no task writes to the index.
				if (_assetsFilesInMediaLibrary.TryGetValue(tempPathFile, out mediaAssetId))
        {
              ContentReference mediaConRef = new ContentReference(mediaAssetId);
              // Existing media is replaced in place: a writable clone gets a new blob with the
              // file's bytes and is published under the same content ID.
              var updateFile = this._contentRepositoryUploader.Get<MediaData>(mediaConRef).CreateWritableClone() as MediaData;
              Blob b = _blobFactoryUploader.CreateBlob(updateFile.BinaryDataContainer, fileExtension);
              using (var s = new MemoryStream(arrFile))
              {
                  b.Write(s);
              }
              updateFile.BinaryData = b;
              _contentRepositoryUploader.Save(updateFile, SaveAction.Publish, AccessLevel.NoAccess);
          }
          else
          {
              if (_mediaAssetsInAlphaFolders)
              {
                  // The lock stops two tasks whose files share a first letter from both creating
                  // that letter folder.
                  lock (_lock)
                  {
                      ContentFolder currentFolder =
                          GetOrCreateFolder(fileName.Substring(0, 1).ToUpper(), contentRef);
                      mediaData = this._contentRepositoryUploader.GetDefault<MediaData>(currentFolder.ContentLink,
                          contentType.ID);
                  }
              }
              else
              {
                  mediaData = this._contentRepositoryUploader.GetDefault<MediaData>(contentRef, contentType.ID);
              }
              mediaData.Name = fileName;
              Blob b = _blobFactoryUploader.CreateBlob(mediaData.BinaryDataContainer, fileExtension);
              using (var s = new MemoryStream(arrFile))
              {
                  b.Write(s);
              }
              mediaData.BinaryData = b;
              _contentRepositoryUploader.Save(mediaData, SaveAction.Publish, AccessLevel.NoAccess);
          }

          // The backup keeps the source's relative folder layout and overwrites an earlier copy of
          // the same file.
          Directory.CreateDirectory(Path.Combine(_pathBackUp, subFolderName));
          File.Copy(
              fileToUpload.Fileinformation.FullName,
              Path.Combine(_pathBackUp, subFolderName, fileToUpload.Fileinformation.Name), true);
          
					// The source file is deleted only after a successful save and backup, since
					// any earlier exception ends the task.
					if (DeleteFilesSource.Checked)
					{
						File.Delete(fileToUpload.Fileinformation.FullName);
					}
  			}
  			else
  			{
				  // Only the file name goes to the error label; the log entry gives the reason.
				  _log.Error(string.Format("File not upload problem with the file extension: {0}", fileName));
				  AppendResult(fileName);
  			}
  		}
  		else
  		{
			  _log.Error(string.Format("File name/extension empty: {0}", fileName));
			  AppendResult(fileName);
  		}
  	}

		#endregion
  }
  /// <summary>
  /// One queued upload: the source directory's full path for the relative path, the file itself,
  /// and the CMS folder it goes into.
  /// </summary>
  class FileToUpload
	{
		public string DirectoryName { get; set; }
		public FileInfo Fileinformation { get; set; }
		public ContentReference ContentReferenceFile { get; set; }
	}
}
