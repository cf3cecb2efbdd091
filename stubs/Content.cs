// Stand-in for the CMS that hosts the page: its content items (references, folders, media).
using System;
using EPiServer.Framework.Blobs;

namespace EPiServer.Core
{
	public class ContentReference
	{
		public ContentReference(int id)
		{
			ID = id;
		}

		public int ID { get; }
	}

	public interface IContent
	{
		string Name { get; set; }
		ContentReference ContentLink { get; set; }
		ContentReference ParentLink { get; set; }
		int ContentTypeID { get; set; }
		object CreateWritableClone();
	}

	public abstract class ContentBase : IContent
	{
		public string Name { get; set; }
		public ContentReference ContentLink { get; set; }
		public ContentReference ParentLink { get; set; }
		public int ContentTypeID { get; set; }

		/// <summary>
		/// A shallow copy; this stub keeps no read-only state, unlike Episerver, whose loaded
		/// content is read-only until cloned.
		/// </summary>
		public object CreateWritableClone()
		{
			return MemberwiseClone();
		}
	}

	public class ContentFolder : ContentBase
	{
	}

	public class MediaData : ContentBase
	{
		public Uri BinaryDataContainer { get; } = new Uri("blob://" + Guid.NewGuid().ToString("N"));
		public Blob BinaryData { get; set; }
	}
}
