/*
 * Unit tests for the static helpers in Methods. Each test builds a small Document in memory, adds
 * elements and sets their parameters by hand, calls one helper, then asserts the helper's result
 * or the change it made to the elements. The workset test sets the static Methods.config before
 * its call, and the others use no configuration. Dialog handling is tested by passing null as the
 * sender and reading the overridden result back from the event arguments.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using RvDeepClean.Components;
using RvDeepClean.ViewModels;
using Xunit;

namespace RvDeepClean.Tests
{
    public class MethodsTests
    {
        [Fact]
        public void GetParentGridsOnly_GivesMultiSegmentGridsInPlaceOfTheirSegments()
        {
            var doc = new Document();
            Grid segment1 = doc.Add(new Grid()), segment2 = doc.Add(new Grid()), lone = doc.Add(new Grid());
            MultiSegmentGrid multi = doc.Add(new MultiSegmentGrid());
            multi.GridIds.UnionWith(new[] { segment1.Id, segment2.Id });

            // Assert.Equal compares the sequences in order, so the multi-segment grid is expected
            // ahead of the lone grid, and neither of its two segments may be listed on its own.
            Assert.Equal(new[] { multi.Id, lone.Id }, Methods.GetParentGridsOnly(doc));
        }

        [Fact]
        public void IsViewOnSheet_WhenTheViewHasASheetNumberOrName()
        {
            // One view has only its sheet number set and another only its sheet name, so either
            // parameter alone must place a view on a sheet. The view with neither must not count
            // as on a sheet, and neither must a bare schedule.
            View numbered = new View(ViewType.FloorPlan), named = new View(ViewType.FloorPlan), loose = new View(ViewType.FloorPlan);
            numbered.SetParameter(BuiltInParameter.VIEWER_SHEET_NUMBER, "A101");
            named.SetParameter(BuiltInParameter.VIEWER_SHEET_NAME, "Plans");

            Assert.True(Methods.IsViewOnSheet(numbered));
            Assert.True(Methods.IsViewOnSheet(named));
            Assert.False(Methods.IsViewOnSheet(loose));
            Assert.False(Methods.IsViewOnSheet(new ViewSchedule()));
        }

        [Fact]
        public void GetPurgableElements_ReturnsWhatThePurgeRuleFinds()
        {
            var purgeRule = new Guid("e8c63650-70b7-435a-9010-ec97660c1bda");
            PerformanceAdviser.GetPerformanceAdviser().AddRule(new PerformanceAdviserRuleId(purgeRule));
            var doc = new Document();
            Element unused = doc.Add(new Material());

            // With no failures recorded against the registered rule, the helper returns no ids.
            // Once the rule's failures list the unused material's id, that id is the whole result.
            Assert.Empty(Methods.GetPurgableElements(doc));
            doc.RuleFailures[purgeRule] = new[] { unused.Id };
            Assert.Equal(new[] { unused.Id }, Methods.GetPurgableElements(doc));
        }

        [Fact]
        public void IsImportInstanceHiddenInView_ForTemplatesCropsAndOtherViews()
        {
            var doc = new Document();
            View view = doc.Add(new View(ViewType.FloorPlan) { CropBoxActive = true });
            view.CropBox = new BoundingBoxXYZ { Max = new XYZ(10, 10, 0) };
            View other = doc.Add(new View(ViewType.FloorPlan));
            View template = doc.Add(new View(ViewType.FloorPlan) { IsTemplate = true });
            Category dwg = doc.Settings.Categories.NewSubcategory(Category.GetCategory(doc, BuiltInCategory.OST_ImportObjectStyles), "plan.dwg");
            doc.Settings.Categories.NewSubcategory(dwg, "Layer 0");
            // The cropped view's crop box reaches to 10 in X and Y. Each import is a 1-by-1 box
            // with its lower corner at the given value, placed in a subcategory of the import
            // styles that has one layer beneath it.
            ImportInstance Import(View owner, double at) => doc.Add(new ImportInstance
            {
                Category = dwg,
                OwnerViewId = owner.Id,
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(at, at, 0), Max = new XYZ(at + 1, at + 1, 0) }
            });
            ImportInstance inside = Import(view, 1), outside = Import(view, 20), elsewhere = Import(other, 1);

            // A template counts as hiding even the import that lies inside the crop. In the
            // cropped view, the import spanning 20 to 21 lies beyond the crop's maximum of 10, and
            // the import owned by another view is also hidden. Only the import spanning 1 to 2,
            // inside the crop and owned by the view, is shown.
            Assert.True(Methods.IsImportInstanceHiddenInView(inside, template, doc));
            Assert.True(Methods.IsImportInstanceHiddenInView(outside, view, doc));
            Assert.True(Methods.IsImportInstanceHiddenInView(elsewhere, view, doc));
            Assert.False(Methods.IsImportInstanceHiddenInView(inside, view, doc));
        }

        [Fact]
        public void ShowDialogBoxHandler_AnswersOnlyThePrintSettingsQuestion()
        {
            var printSettings = new TaskDialogShowingEventArgs("Do you want to save changes to the print settings?");
            var other = new TaskDialogShowingEventArgs("The model has unsaved changes.");

            // The handler is called with a null sender. Only the print-settings prompt gets an
            // answer, with result 1, and the other prompt's result stays unset.
            Methods.ShowDialogBoxHandler(null, printSettings);
            Methods.ShowDialogBoxHandler(null, other);

            Assert.Equal(1, printSettings.OverriddenResult);
            Assert.Null(other.OverriddenResult);
        }

        [Fact]
        public void MatchRvtLinkTypeWorkset_MovesTheTypeToItsInstancesWorkset()
        {
            // The workset helper runs with a default MainViewModel in the static Methods.config,
            // which stays set for any test that runs after this one.
            Methods.config = new MainViewModel();
            var doc = new Document();
            RevitLinkType type = doc.Add(new RevitLinkType { Name = "Structure.rvt" });
            // The type starts on workset 2 and its instance on workset 1. The instance points to
            // the type through its type parameter, and after the call the type must report workset
            // 1.
            type.SetParameter(BuiltInParameter.ELEM_PARTITION_PARAM, 2);
            RevitLinkInstance instance = doc.Add(new RevitLinkInstance());
            instance.SetParameter(BuiltInParameter.ELEM_TYPE_PARAM, type.Id);
            instance.SetParameter(BuiltInParameter.ELEM_PARTITION_PARAM, 1);

            Methods.MatchRvtLinkTypeWorkset(doc);

            Assert.Equal(1, type.WorksetId.IntegerValue);
        }

        [Fact]
        public void GetRevitLinkName_IsTheTypeNameWithoutItsExtension()
        {
            var doc = new Document();
            RevitLinkType type = doc.Add(new RevitLinkType { Name = "Structure.rvt" });
            RevitLinkInstance instance = doc.Add(new RevitLinkInstance());
            instance.SetParameter(BuiltInParameter.ELEM_TYPE_PARAM, type.Id);

            // The instance has no name of its own here. Its name comes from the type it points to,
            // so "Structure.rvt" gives "Structure".
            Assert.Equal("Structure", Methods.GetRevitLinkName(instance));
        }
    }
}
