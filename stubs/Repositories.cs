// Stand-in for the CMS that hosts the page: an in-memory content repository, its content types,
// the extension-to-media-type resolver and the site definition with its Global Assets root.
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;

namespace EPiServer.DataAccess
{
	public enum SaveAction
	{
		Publish
	}
}

namespace EPiServer.Security
{
	public enum AccessLevel
	{
		NoAccess
	}
}

namespace EPiServer
{
	public interface IContentRepository
	{
		IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContent;
		T GetDefault<T>(ContentReference parentLink) where T : IContent, new();
		T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContent, new();
		void Save(IContent content, SaveAction action, AccessLevel access);
		T Get<T>(ContentReference contentLink) where T : IContent;
	}

	public class InMemoryContentRepository : IContentRepository
	{
		private readonly Dictionary<int, IContent> _contents = new Dictionary<int, IContent>();

		public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContent
		{
			lock (_contents)
			{
				return _contents.Values.OfType<T>().Where(c => c.ParentLink.ID == contentLink.ID).ToList();
			}
		}

		public T GetDefault<T>(ContentReference parentLink) where T : IContent, new()
		{
			return GetDefault<T>(parentLink, 0);
		}

		public T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContent, new()
		{
			return new T { ParentLink = parentLink, ContentTypeID = contentTypeID };
		}

		public void Save(IContent content, SaveAction action, AccessLevel access)
		{
			lock (_contents)
			{
				// A new item gets ID Count+1. Save ignores the action and access arguments, unlike
				// the platform, which publishes on SaveAction.Publish.
				content.ContentLink = content.ContentLink ?? new ContentReference(_contents.Count + 1);
				_contents[content.ContentLink.ID] = (IContent)content.CreateWritableClone();
			}
		}

		public T Get<T>(ContentReference contentLink) where T : IContent
		{
			lock (_contents)
			{
				// An unknown ID throws KeyNotFoundException here; the platform throws
				// ContentNotFoundException.
				return (T)_contents[contentLink.ID];
			}
		}
	}
}

namespace EPiServer.DataAbstraction
{
	public class ContentType
	{
		public int ID { get; set; }
	}

	public interface IContentTypeRepository
	{
		ContentType Load(Type modelType);
	}

	public class ContentTypeRepository : IContentTypeRepository
	{
		private readonly List<Type> _modelTypes;

		public ContentTypeRepository(IEnumerable<Type> modelTypes)
		{
			_modelTypes = modelTypes.ToList();
		}

		public ContentType Load(Type modelType)
		{
			var index = _modelTypes.IndexOf(modelType);
			return index < 0 ? null : new ContentType { ID = index + 1 };
		}
	}
}

namespace EPiServer.Web
{
	public class ContentMediaResolver
	{
		private readonly IDictionary<Type, string[]> _extensions;

		public ContentMediaResolver(IDictionary<Type, string[]> extensions)
		{
			_extensions = extensions;
		}

		public Type GetFirstMatching(string extension)
		{
			return _extensions.FirstOrDefault(e => e.Value.Contains(extension.ToLowerInvariant())).Key;
		}
	}

	public class SiteDefinition
	{
		public static SiteDefinition Current { get; set; }
		public ContentReference GlobalAssetsRoot { get; set; }
	}
}
