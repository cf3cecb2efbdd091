// Stand-in for the CMS that hosts the page: the Web Forms page base classes and the plug-in component attribute.
using System;
using System.Web.UI;
using EPiServer.ServiceLocation;

namespace EPiServer.Shell.WebForms
{
	public class WebFormsBase : Page
	{
		public IContentRepository ContentRepository
		{
			get { return ServiceLocator.Current.GetInstance<IContentRepository>(); }
		}
	}

	public class ContentWebFormsBase : WebFormsBase
	{
	}
}

namespace EPiServer.Shell.ViewComposition
{
	[AttributeUsage(AttributeTargets.Class)]
	public class IFrameComponentAttribute : Attribute
	{
		public string Url { get; set; }
		public bool ReloadOnContextChange { get; set; }
		public bool KeepUrlOnContextChange { get; set; }
		public string PlugInAreas { get; set; }
		public string Categories { get; set; }
		public string Title { get; set; }
		public string AllowedRoles { get; set; }
		public int SortOrder { get; set; }
		public int MinHeight { get; set; }
		public int MaxHeight { get; set; }
	}
}
