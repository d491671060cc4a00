/*
 * Checks the three TryReadAccepted readers on cloud replies. Each one pulls the id and revision
 * from its own top-level object, and the product reader also reports the recipe items.
 */
namespace RalteTor.Edge.Shared.Tests;

// Core's catalog sync reads the cloud id and revision from an accepted reply before rekeying the local row.
public class CatalogAcceptTests
{
    [Fact]
    public void Product_reply_gives_cloud_id_revision_and_recipe()
    {
        Assert.True(ProductCloudState.TryReadAccepted(
            "{\"product\":{\"id\":42,\"revision\":3},\"recipeItems\":[{\"id\":7,\"componentPublicId\":\"p-1\",\"quantity\":2.5}]}", out var accepted));
        Assert.Equal((42L, 3, true, 1), (accepted.CloudId, accepted.Revision, accepted.HasRecipeItems, accepted.RecipeItems.Count));
        // A reply without recipeItems still parses; it only reports HasRecipeItems as false.
        Assert.True(ProductCloudState.TryReadAccepted("{\"product\":{\"id\":42,\"revision\":3}}", out accepted));
        Assert.False(accepted.HasRecipeItems);
    }

    [Theory]
    [InlineData("{\"productCategory\":{\"id\":9,\"revision\":2}}", true, 9, 2)]
    [InlineData("{\"productCategory\":{\"id\":0,\"revision\":2}}", false, 0, 0)]
    [InlineData("{\"table\":{\"id\":9}}", false, 0, 0)]
    [InlineData("", false, 0, 0)]
    public void Category_reply(string json, bool ok, long id, int revision)
    {
        // A zero id, a reply keyed by another entity and an empty string all fail, and the out
        // value then carries id 0 and revision 0.
        Assert.Equal(ok, ProductCategoryCloudState.TryReadAccepted(json, out var accepted));
        Assert.Equal((id, revision), (accepted.CloudId, accepted.Revision));
    }

    [Fact]
    public void Table_reply() =>
        Assert.True(TableCloudState.TryReadAccepted("{\"table\":{\"id\":5,\"revision\":1}}", out var a) && (a.CloudId, a.Revision) == (5L, 1));
}
