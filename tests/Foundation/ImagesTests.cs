/*
 * Loads the small folder icons through a component container and checks that the list holds 28
 * images and that the folder type IPF.Task maps to the key tasks.ico.
 */
using System.ComponentModel;
using JaldaRel.Client.Images;
using Xunit;

namespace DraraNia.Tests.Foundation
{
	public class ImagesTests
	{
		[Fact]
		public void FolderTypePicksItsIconFromTheResource()
		{
			using (var container = new Container())
			{
				var icons = new FTOutlookSmallIcons(container);
				Assert.Equal(28, icons.ImageList.Images.Count);
				Assert.Equal("tasks.ico", icons.ImageList.Images.Keys[FTOutlookSmallIcons.GetImageIndex("IPF.Task")]);
			}
		}
	}
}
