// Stand-in for the CMS that hosts the page: blobs stored as real files, one folder per container.
using System;
using System.IO;

namespace EPiServer.Framework.Blobs
{
	public class Blob
	{
		public Blob(Uri id)
		{
			ID = id;
		}

		public Uri ID { get; }

		public void Write(Stream data)
		{
			using (var stream = new FileStream(ID.LocalPath, FileMode.Create, FileAccess.Write))
			{
				data.CopyTo(stream);
			}
		}
	}

	public class BlobFactory
	{
		private readonly string _rootPath;

		public BlobFactory(string rootPath)
		{
			_rootPath = rootPath;
		}

		public Blob CreateBlob(Uri container, string extension)
		{
			var folder = Directory.CreateDirectory(Path.Combine(_rootPath, container.Host));
			return new Blob(new Uri(Path.Combine(folder.FullName, Guid.NewGuid().ToString("N") + extension)));
		}
	}
}
