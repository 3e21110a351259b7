/*
 * Unit tests for the tag geometry queries. They check the four corners of a text box placed by its
 * alignment, whether a tag points into an unloaded link, and how tags listed by id are read from
 * the active view into ExistingTag records. Documents, views and tags are built in memory, and
 * their ids, alignment, font height and view scale are set by hand so that the expected corners
 * can be worked out.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BH.oM.Geometry;
using RvDeepClean.DataModels;
using RvDeepClean.Engine;
using Xunit;
using Point = BH.oM.Geometry.Point;

namespace RvDeepClean.Tests
{
    public class QueryTests
    {
        [Theory]
        [InlineData(HorizontalTextAlignment.Center, VerticalTextAlignment.Middle, -2, -1, 2, 1)]
        [InlineData(HorizontalTextAlignment.Left, VerticalTextAlignment.Middle, 0, -1, 4, 1)]
        [InlineData(HorizontalTextAlignment.Right, VerticalTextAlignment.Middle, -4, -1, 0, 1)]
        [InlineData(HorizontalTextAlignment.Center, VerticalTextAlignment.Top, -2, -2, 2, 0)]
        [InlineData(HorizontalTextAlignment.Center, VerticalTextAlignment.Bottom, -2, 0, 2, 2)]
        public void TextNoteBoundingPoints_MoveTheBoxByItsAlignment(HorizontalTextAlignment h, VerticalTextAlignment v,
            double bottomX, double bottomY, double topX, double topY)
        {
            var node = new TextNode { HorizontalAlignment = h, VerticalAlignment = v };

            // The box is 4 along the X direction and 2 along Y, anchored at the origin. Centred,
            // it spans -2 to 2 by -1 to 1. Left-aligned, it starts at the anchor (0 to 4), and
            // right-aligned, it ends there (-4 to 0). Top alignment puts the anchor on the top
            // edge (y from -2 to 0), and bottom alignment puts it on the bottom edge (y from 0 to
            // 2).
            List<Point> points = Query.TextNoteBoundingPoints(new Vector { X = 1 }, new Vector { Y = 1 }, 4, 2, new Point(), node);

            // Corners are expected in the order bottom-left, top-left, top-right, bottom-right.
            var expected = new[] { (bottomX, bottomY), (bottomX, topY), (topX, topY), (topX, bottomY) };
            Assert.Equal(expected, points.Select(p => (p.X, p.Y)));
        }

        [Fact]
        public void TagsUnloadedLink_IsTrueOnlyForTagsIntoAnUnloadedLink()
        {
            var doc = new Document();
            RevitLinkInstance unloaded = doc.Add(new RevitLinkInstance());
            Element wall = doc.Add(new Element());
            var linkedTag = doc.Add(new IndependentTag());
            linkedTag.TaggedIds.Add(new LinkElementId(unloaded.Id, new ElementId(7)));
            var hostTag = doc.Add(new IndependentTag());
            hostTag.TaggedIds.Add(new LinkElementId(wall.Id));
            var roomTag = doc.Add(new RoomTag { IsTaggingLink = true, TaggedRoomId = new LinkElementId(unloaded.Id, new ElementId(8)) });
            var areaTag = doc.Add(new AreaTag { IsTaggingLink = false });
            var unloadedAreaTag = doc.Add(new AreaTag { IsTaggingLink = true });
            var loadedSpaceTag = doc.Add(new Autodesk.Revit.DB.Mechanical.SpaceTag { IsTaggingLink = true, Space = new Autodesk.Revit.DB.Mechanical.Space() });

            // Three tags must report an unloaded link: the tag into the link instance named
            // unloaded, the room tag into that instance, and the area tag that is marked as
            // tagging a link but has no area. Three must not: the tag on a host element, the area
            // tag that does not tag a link, and the space tag that still holds its space.
            Assert.True(linkedTag.TagsUnloadedLink());
            Assert.False(hostTag.TagsUnloadedLink());
            Assert.True(roomTag.TagsUnloadedLink());
            Assert.False(areaTag.TagsUnloadedLink());
            Assert.True(unloadedAreaTag.TagsUnloadedLink());
            Assert.False(loadedSpaceTag.TagsUnloadedLink());
        }

        [Fact]
        public void ExistingTagsFromContext_ReturnsTheListedTagsThatTheViewShows()
        {
            var doc = new Document();
            View view = doc.Add(new View(ViewType.FloorPlan));
            doc.ActiveView = view;
            IndependentTag Tag(string text)
            {
                var tag = doc.Add(new IndependentTag { OwnerViewId = view.Id });
                tag.TextNodes.Add(new TextNode { Text = text, FontHeight = 0.01, HorizontalAlignment = HorizontalTextAlignment.Center, VerticalAlignment = VerticalTextAlignment.Middle });
                return tag;
            }
            IndependentTag first = Tag("AB"), second = Tag("?"), unlisted = Tag("C");

            Dictionary<ElementId, ExistingTag> tags = new List<ElementId> { first.Id, second.Id }
                .ExistingTagsFromContext(doc, new TagViewInfo { ViewScale = 100 });

            // Dictionary order is not relied on. The keys are sorted by integer id, and the
            // expected order of first then second relies on first getting the smaller id, as it
            // was added first.
            Assert.Equal(new[] { first.Id, second.Id }, tags.Keys.OrderBy(id => id.IntegerValue));
            Assert.Equal("AB", tags[first.Id].Text);
            Assert.Equal("?", tags[second.Id].Text);
            Assert.All(tags.Values, t => Assert.Equal(4, t.TextBoundingPoints.Count));
            // Font height 0.01 at scale 100 is 1 high, and two characters are 2 wide.
            Assert.Equal((-1, -0.5), (tags[first.Id].TextBoundingPoints[0].X, tags[first.Id].TextBoundingPoints[0].Y));
            // The third tag sits in the same view but its id was not in the list, so it must be
            // left out.
            Assert.False(tags.ContainsKey(unlisted.Id));
        }
    }
}
