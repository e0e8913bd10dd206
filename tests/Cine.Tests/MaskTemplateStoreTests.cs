/*
 * Round-trips mask sets through MaskTemplateStore on a fresh database. Device templates are keyed
 * by device and frame size, and generic templates by name and frame size. Each template is stored
 * with its rectangles.
 */
using Cine.Core.Data;
using Cine.Core.Imaging;

namespace Cine.Tests;

public sealed class MaskTemplateStoreTests : TempDatabase
{
    private readonly MaskTemplateStore _store;

    public MaskTemplateStoreTests() => _store = new MaskTemplateStore(Db);

    private static MaskSet Set(MaskFillMode fill, MaskRect? crop, params MaskRect[] rects) =>
        new() { FillMode = fill, Crop = crop, Rects = rects.ToList() };

    [Fact]
    public void ADeviceTemplateComesBackEqualAndASaveReplacesIt()
    {
        var key = MaskTemplateKey.For("dev1", 640, 480);
        var first = Set(MaskFillMode.Mosaic, new MaskRect(0.1, 0.1, 0.8, 0.7),
            new MaskRect(0, 0, 0.5, 0.1), new MaskRect(0.6, 0.9, 0.4, 0.1));
        var second = Set(MaskFillMode.Black, null, new MaskRect(0.2, 0.2, 0.1, 0.1));

        _store.Save(key, first);
        Assert.True(first.SameAs(_store.Load(key)));
        _store.Save(key, second);

        Assert.True(second.SameAs(_store.Load(key)));
        // Saving again under the same key replaces the set, leaving one template with the second
        // set's single rectangle.
        Assert.Equal((1, 1), (_store.CountTemplates(), _store.CountRects()));
        // The same device at another frame size has no template.
        Assert.Null(_store.Load(MaskTemplateKey.For("dev1", 320, 240)));
    }

    [Fact]
    public void AGenericTemplateIsListedLoadedAndDeletedByName()
    {
        var masks = Set(MaskFillMode.Black, new MaskRect(0, 0.1, 1, 0.8), new MaskRect(0, 0, 1, 0.1));

        // The name is trimmed before it is stored, so it is listed and loaded as Left.
        _store.SaveGeneric("  Left ", 640, 480, masks);

        Assert.Equal(new[] { "Left" }, _store.ListGenericNames(640, 480));
        Assert.Empty(_store.ListGenericNames(320, 240));
        Assert.True(masks.SameAs(_store.LoadGeneric("Left", 640, 480)));
        // Generic templates are counted apart from device templates.
        Assert.Equal((0, 1), (_store.CountTemplates(), _store.CountGenericTemplates()));
        Assert.True(_store.DeleteGeneric("Left", 640, 480));
        Assert.Null(_store.LoadGeneric("Left", 640, 480));
        Assert.Equal(0, _store.CountRects());   // the rectangles go with their template
    }
}
