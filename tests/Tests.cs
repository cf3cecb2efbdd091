// Hosts the site in-process with System.Web.Hosting (its markup, web.config and start), presses the page's
// button as a user does and checks the repository, the blob files and the folders on disk.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ViewComposition;
using EPiServer.Web;
using Jallenor.Episerver.Addons.BulkMediaUploader.Plugins;
using UploaderSite;

/// <summary>
/// The class derives from MarshalByRefObject because CreateApplicationHost creates it in the site's
/// new app domain and Main calls Run through a proxy. The tests therefore share the site's static
/// ServiceLocator and SiteDefinition.
/// </summary>
public class Tests : MarshalByRefObject
{
	/// <summary>
	/// All test data lives here. Main rewrites the web.config paths to point at it, and
	/// TestOpenPage expects UploadFolder to be Root/source.
	/// </summary>
	private static readonly string Root = Path.Combine(Path.GetTempPath(), "uploader-tests");
	private static readonly string Backup = Path.Combine(Root, "backup");

	private static int Main()
	{
		var site = Path.Combine(Root, "site");
		// Starting from an empty root keeps files, media folders and backups of an earlier run
		// from affecting this one.
		if (Directory.Exists(Root))
		{
			Directory.Delete(Root, true);
		}
		var source = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../site"));
		foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
		{
			// file.Substring(source.Length) keeps the leading separator of the relative path. For
			// source /x/site and file /x/site/bin/a.dll this gives /bin/a.dll, which is then
			// appended to site.
			Directory.CreateDirectory(Path.GetDirectoryName(site + file.Substring(source.Length)));
			File.Copy(file, site + file.Substring(source.Length));
		}
		// The test assembly must be in the site's bin so the new app domain can load the Tests
		// type.
		File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(site, "bin", "Tests.exe"));
		var config = Path.Combine(site, "web.config");
		File.WriteAllText(config, File.ReadAllText(config).Replace("/tmp/uploader", Root));
		// Run's result becomes the exit code: 0 when every test passed, 1 otherwise.
		return ((Tests)ApplicationHost.CreateApplicationHost(typeof(Tests), "/", site)).Run();
	}

	public int Run()
	{
		int passed = 0, failed = 0;
		// GetMethods returns methods in no guaranteed order, and all tests share one repository.
		// Each test therefore uses its own folder names.
		foreach (var test in GetType().GetMethods().Where(m => m.Name.StartsWith("Test")))
		{
			try
			{
				test.Invoke(this, null);
				passed++;
				Console.WriteLine("PASS " + test.Name);
			}
			catch (TargetInvocationException e)
			{
				failed++;
				Console.WriteLine("FAIL " + test.Name + ": " + e.InnerException);
			}
		}
		Console.WriteLine("{0} passed, {1} failed", passed, failed);
		return failed == 0 ? 0 : 1;
	}

	public void TestRegistration()
	{
		// The first two characters of the attribute's Url are dropped to get a page path for Send.
		var url = typeof(UploaderPlugin).GetCustomAttribute<IFrameComponentAttribute>().Url;
		Check(Send(url.Substring(2), null).Contains("id=\"BtnStartUpload\""), "the page is served at " + url);
	}

	public void TestOpenPage()
	{
		Check(Send(Page, null).Contains("value=\"" + Path.Combine(Root, "source") + "\""), "the source field shows UploadFolder");
		Check(Press("/typed/by/user").Contains("value=\"/typed/by/user\""), "a post back keeps what the user typed");
	}

	public void TestValidation()
	{
		Check(Press("").Contains("<br /> <br /> The source folder is empty</span>"), "an empty source field is refused");
		Check(Press(Tree("empty")).Contains("The source folder is empty"), "an empty source folder is refused");
		var source = Tree("valid", "valid.txt");
		// The backup folder is removed so the first press sees it missing. It is recreated only
		// after the second press, so that press sees both folders missing.
		Directory.Delete(Backup);
		var page = Press(source);
		Check(page.Contains("BackupDirectory folder doesn't exist") && !page.Contains("Source folder doesn't exist"), "a missing backup folder is refused");
		Check(!Repository.GetChildren<MediaData>(GlobalAssets).Any(m => m.Name == "valid.txt"), "nothing is uploaded");
		page = Press(Path.Combine(Root, "nowhere"));
		Directory.CreateDirectory(Backup);
		Check(page.Contains("<span id=\"LblError\" style=\"color:Red;\"><br /> <br /> Source folder doesn't exist <br /> BackupDirectory folder doesn't exist"), "both messages, in red");
	}

	public void TestUploadTree()
	{
		var page = Press(Tree("tree", "tree.jpg", "tree-sub/sub.png", "tree-sub/deep/deep.pdf"));
		Check(page.Contains("color:Green;\">Upload process completed<") && !page.Contains("LabelFileErrors") && !page.Contains("LabelWarningList"), "completed, in green, without warnings and errors");
		var sub = Child<ContentFolder>(GlobalAssets, "tree-sub").ContentLink;
		var image = ServiceLocator.Current.GetInstance<IContentTypeRepository>().Load(typeof(ImageFile)).ID;
		// The file at the root is found by its blob text, and the one in the sub-folder by its
		// ImageFile content type ID.
		Check(Blob(Child<MediaData>(GlobalAssets, "tree.jpg")) == "tree.jpg" && Child<MediaData>(sub, "sub.png").ContentTypeID == image, "the files at the root and in sub-folders");
		// Blob text equals the file's relative path because Tree writes each file's own name into
		// it.
		Check(Blob(Child<MediaData>(Child<ContentFolder>(sub, "deep").ContentLink, "deep.pdf")) == "tree-sub/deep/deep.pdf", "a file at any depth");
	}

	public void TestUploadAgain()
	{
		var source = Tree("again", "again.txt", "again-sub/again.gif");
		Press(source);
		File.WriteAllText(Path.Combine(source, "again.txt"), "new");
		File.WriteAllText(Path.Combine(source, "again-sub", "again.gif"), "new");
		Press(source);
		// Child uses Single, so this also proves that the second press updated the media instead
		// of adding a duplicate.
		Check(Blob(Child<MediaData>(GlobalAssets, "again.txt")) == "new", "the media at the root is updated");
		Check(Blob(Child<MediaData>(Child<ContentFolder>(GlobalAssets, "again-sub").ContentLink, "again.gif")) == "new", "the media in a sub-folder is updated");
	}

	public void TestAlphabeticalFolders()
	{
		Press(Tree("alpha", "zebra.txt", "alpha-sub/apple.jpg", "alpha-sub/avocado.png", "alpha-sub/berry.gif"), "&MediaAssetsInAlphaFolders=on");
		var sub = Child<ContentFolder>(GlobalAssets, "alpha-sub").ContentLink;
		// Letter folders are made inside the file's own folder: apple.jpg and avocado.png go to A
		// (count 2), berry.gif to B, and zebra.txt to Z under Global Assets.
		var a = Child<ContentFolder>(sub, "A").ContentLink;
		Check(Repository.GetChildren<MediaData>(a).Count() == 2 && Blob(Child<MediaData>(Child<ContentFolder>(sub, "B").ContentLink, "berry.gif")) == "alpha-sub/berry.gif", "one folder a letter in the folder of the file");
		// There is no Check here because Child throws when the folder or the file is missing,
		// which fails the test.
		Child<MediaData>(Child<ContentFolder>(GlobalAssets, "Z").ContentLink, "zebra.txt");
	}

	public void TestBackup()
	{
		File.WriteAllText(Path.Combine(Backup, "backup.txt"), "old");
		Press(Tree("backup-source", "backup.txt", "backup-sub/backup.pdf"));
		// The backup file starts as "old", so reading the uploaded file's own text proves it was
		// overwritten.
		Check(File.ReadAllText(Path.Combine(Backup, "backup.txt")) == "backup.txt", "an existing copy is overwritten");
		Check(File.ReadAllText(Path.Combine(Backup, "backup-sub", "backup.pdf")) == "backup-sub/backup.pdf", "each file is copied into its sub-folder");
	}

	public void TestDeleteSources()
	{
		var source = Tree("delete", "delete.txt", "delete-a/b/delete.gif");
		Press(source, "&DeleteFilesSource=on");
		Check(Directory.Exists(source) && !Directory.EnumerateFileSystemEntries(source).Any(), "files and emptied folders are deleted, the source folder stays");
		source = Tree("keep", "keep-a/keep.xyz", "keep-a/b/keep.jpg");
		Press(source, "&DeleteFilesSource=on");
		// keep.xyz matches no media type, so it and its folder keep-a stay, while the emptied b is
		// removed.
		Check(File.Exists(Path.Combine(source, "keep-a", "keep.xyz")) && !Directory.Exists(Path.Combine(source, "keep-a", "b")), "a file that was not uploaded stays");
	}

	public void TestWarningsAndErrors()
	{
		// The trailing "/" makes Tree create warn-empty as a folder with no files.
		var page = Press(Tree("warn", "warn.xyz", "warn.txt", "warn-empty/"));
		Check(page.Contains("<span id=\"LblWarning\"><br /> Directory 'warn-empty' was created empty</span>") && page.Contains("<br /> <br /> warn.xyz</span>"), "the warning and the error are listed");
		Check(page.Contains("color:Red;\">Upload process completed with errors<"), "completed with errors, in red");
		Child<ContentFolder>(GlobalAssets, "warn-empty");
		Check(!Repository.GetChildren<MediaData>(GlobalAssets).Any(m => m.Name == "warn.xyz"), "the file of an unknown type is not uploaded");
	}

	public void TestNextPressShowsOnlyItsOwnMessages()
	{
		var page = Press(Tree("first", "first.txt"));
		// Passing the previous page reuses its hidden fields, so this press is a post back of the
		// first result rather than of a fresh page.
		page = Press(Tree("second", "second.xyz"), "", page);
		Check(page.Contains("<div id=\"LabelFileErrors\">"), "the errors of the second press show");
		page = Press(Tree("third", "third.txt", "third-empty/"), "", page);
		Check(!page.Contains("second.xyz") && page.Contains("Upload process completed<") && page.Contains("<br /> Directory 'third-empty' was created empty</span>"), "the messages of the earlier press are gone");
	}

	private const string Page = "Plugins/UploaderPlugin.aspx";

	private static IContentRepository Repository
	{
		get { return ServiceLocator.Current.GetInstance<IContentRepository>(); }
	}

	private static ContentReference GlobalAssets
	{
		get { return SiteDefinition.Current.GlobalAssetsRoot; }
	}

	/// <summary>
	/// Single throws when no child, or more than one, has the name. Callers rely on this as an
	/// assertion.
	/// </summary>
	private static T Child<T>(ContentReference parent, string name) where T : IContent
	{
		return Repository.GetChildren<T>(parent).Single(c => c.Name == name);
	}

	private static string Blob(MediaData media)
	{
		return File.ReadAllText(media.BinaryData.ID.LocalPath);
	}

	/// <summary>
	/// Tree creates Root/name and writes each file with its relative path as its text. For example,
	/// Tree("x", "a/b.txt") writes "a/b.txt" into Root/x/a/b.txt.
	/// </summary>
	private static string Tree(string name, params string[] files)
	{
		var folder = Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
		foreach (var file in files)
		{
			// For an entry ending in "/", GetDirectoryName returns the entry itself without the
			// slash, so this line creates the empty folder.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
			if (!file.EndsWith("/"))
			{
				File.WriteAllText(Path.Combine(folder, file), file);
			}
		}
		return folder;
	}

	private static string Press(string source, string checkBoxes = "", string page = null)
	{
		// The hidden Web Forms fields (those starting with __, such as __VIEWSTATE) are copied
		// from the given page, or from a fresh GET, so the POST is accepted as a post back. The
		// pattern expects name, id and value in that order.
		var fields = Regex.Matches(page ?? Send(Page, null), "name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"").Cast<Match>();
		var form = string.Concat(fields.Select(f => f.Groups[1].Value + "=" + HttpUtility.UrlEncode(f.Groups[2].Value) + "&"));
		// checkBoxes is appended as given, so it must start with "&", as in
		// "&DeleteFilesSource=on". A box left out counts as unchecked.
		return Send(Page, form + "TxtPathUpload=" + HttpUtility.UrlEncode(source) + "&BtnStartUpload=Start+upload" + checkBoxes);
	}

	/// <summary>
	/// The base request only describes a GET without a body. These overrides give the page path
	/// and, when form is not null, a URL-encoded POST body.
	/// </summary>
	private class Request : SimpleWorkerRequest
	{
		private readonly string _path;
		private readonly byte[] _body;
		public readonly ManualResetEvent Done = new ManualResetEvent(false);

		public Request(string page, string form, TextWriter output) : base(page, "", output)
		{
			_path = "/" + page;
			_body = form == null ? null : Encoding.UTF8.GetBytes(form);
		}

		public override string GetUriPath()
		{
			return _path;
		}

		public override string GetFilePath()
		{
			return _path;
		}

		public override string GetPathInfo()
		{
			return "";
		}

		public override string GetHttpVerbName()
		{
			return _body == null ? "GET" : "POST";
		}

		public override string GetKnownRequestHeader(int index)
		{
			if (_body != null && index == HeaderContentType)
			{
				return "application/x-www-form-urlencoded";
			}
			// Content-Length is the byte count of the UTF-8 body, not the character count of the
			// form.
			return _body != null && index == HeaderContentLength ? _body.Length.ToString() : base.GetKnownRequestHeader(index);
		}

		public override byte[] GetPreloadedEntityBody()
		{
			return _body;
		}

		public override bool IsEntireEntityBodyIsPreloaded()
		{
			// The whole body is handed over by GetPreloadedEntityBody; for a GET it is null.
			return true;
		}

		public override void EndOfRequest()
		{
			Done.Set();
		}
	}

	private static string Send(string page, string form)
	{
		var output = new StringWriter();
		var request = new Request(page, form, output);
		// ProcessRequest may finish on another thread, so Send waits for EndOfRequest to set Done
		// before reading the output.
		HttpRuntime.ProcessRequest(request);
		request.Done.WaitOne();
		return output.ToString();
	}

	private static void Check(bool condition, string what)
	{
		// A failed check throws, and Run reports the exception with the "expected:" text.
		if (!condition)
		{
			throw new Exception("expected: " + what);
		}
	}
}
