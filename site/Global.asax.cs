// The site's start: creates the CMS stand-in (stubs/) with the Global Assets root and the declared
// media types, registers it with the service locator and creates the folders that web.config names.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Blobs;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace UploaderSite
{
	/// <summary>
	/// Media type that the resolver picks for the .jpg, .png and .gif extensions declared in
	/// Application_Start.
	/// </summary>
	public class ImageFile : MediaData
	{
	}

	/// <summary>
	/// Media type that the resolver picks for .pdf and .txt. A file with any other extension
	/// matches no type.
	/// </summary>
	public class GenericMedia : MediaData
	{
	}

	public class Global : HttpApplication
	{
		protected void Application_Start()
		{
			// CreateDirectory does nothing when the folder already exists, so a restart does not
			// fail. A missing setting gives null, and CreateDirectory then throws.
			Directory.CreateDirectory(ConfigurationManager.AppSettings["UploadFolder"]);
			Directory.CreateDirectory(ConfigurationManager.AppSettings["BackUpFolder"]);
			// The resolver lower-cases the extension it looks up, so the extensions listed here
			// must stay lower-case to match.
			var mediaTypes = new Dictionary<Type, string[]>
			{
				{ typeof(ImageFile), new[] { ".jpg", ".png", ".gif" } },
				{ typeof(GenericMedia), new[] { ".pdf", ".txt" } }
			};
			// The root folder is saved before SiteDefinition is set because Save assigns its
			// ContentLink: the first item saved into an empty repository gets ID 1 (Count 0 + 1).
			var repository = new InMemoryContentRepository();
			var globalAssets = repository.GetDefault<ContentFolder>(new ContentReference(0));
			globalAssets.Name = "Global Assets";
			repository.Save(globalAssets, SaveAction.Publish, AccessLevel.NoAccess);
			SiteDefinition.Current = new SiteDefinition { GlobalAssetsRoot = globalAssets.ContentLink };
			// Registration is keyed by the generic argument. The repository must therefore be
			// registered as IContentRepository, the type the pages and tests ask for. The calls
			// below are keyed by their concrete types.
			ServiceLocator.Current.Register<IContentRepository>(repository);
			ServiceLocator.Current.Register<IContentTypeRepository>(new ContentTypeRepository(mediaTypes.Keys));
			ServiceLocator.Current.Register(new ContentMediaResolver(mediaTypes));
			// Blob files go under App_Data/blobs, in one sub-folder for each media item's
			// container.
			ServiceLocator.Current.Register(new BlobFactory(Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "blobs")));
		}
	}
}
