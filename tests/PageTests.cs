/*
 * Drives the apartment menu through scripted steps and checks which page each list lands on: a
 * preview restores the remembered page, filtering, searching or changing the search text resets it
 * to page one, and closing the menu long enough forgets every page.
 */
using HangThatBasket;
using Xunit;

public class PageTests
{
    static int Page(Apartment a, string list) => a.List(list).page;

    [Fact]
    public void EachListKeepsItsPageUntilTheMenuHasBeenClosedAWhile()
    {
        Apartment a = Host.Fresh().Run("menu open", "page furnishings 3", "preview furnishings");
        Assert.Equal(3, Page(a, "furnishings"));

        a.Run("filter furnishings");
        Assert.Equal(1, Page(a, "furnishings"));
        a.Run("page furnishings 2", "preview furnishings");
        Assert.Equal(2, Page(a, "furnishings"));
        a.Run("search furnishings 4");
        Assert.Equal(1, Page(a, "furnishings"));
        a.Run("clear furnishings", "page furnishings 4", "preview furnishings");
        Assert.Equal(4, Page(a, "furnishings"));

        // A quick close and reopen keeps items and furnishings on page 4, while walls, never
        // paged, stays on 1.
        a.Run("page items 4", "menu close", "menu open");
        Assert.Equal(4, Page(a, "items"));
        Assert.Equal(4, Page(a, "furnishings"));
        Assert.Equal(1, Page(a, "walls"));

        // After 61 frames with the menu closed, both remembered pages are gone.
        a.Run("menu close", "frames 61", "menu open");
        Assert.Equal(1, Page(a, "items"));
        Assert.Equal(1, Page(a, "furnishings"));
    }

    [Fact]
    public void WithRememberPageOffAPreviewGoesToPageOne()
    {
        Apartment a = Host.Fresh().Run("menu open", "page walls 3");
        // The setting is global, so the finally block turns it back on for the other tests.
        Pagination.Enabled.Value = false;
        try
        {
            a.Run("preview walls");
            Assert.Equal(1, Page(a, "walls"));
        }
        finally { Pagination.Enabled.Value = true; }
    }

    [Fact]
    public void ARememberedPageIsKeptWithinAShorterList()
    {
        Apartment a = Host.Fresh().Run("menu open", "page items 5");
        WindowContentController items = a.List("items");
        items.pageBasedContent.entries = 25;
        // With 25 entries, page 5 no longer exists and is clamped to 3, and a reopen brings back
        // that clamped page.
        Pagination.Restore(items, "items:shop");
        Assert.Equal(3, items.page);
        a.Run("menu close", "menu open");
        Assert.Equal(3, items.page);
    }

    [Fact]
    public void TypingAChangedSearchGoesToPageOne()
    {
        Apartment a = Host.Fresh().Run("menu open", "page furnishings 3");
        // Setting the text alone, with no clear or search step, must still reset the page within
        // one frame.
        a.List("furnishings").pageBasedContent.searchInputField.text = "furnishings";
        a.Run("frames 1");
        Assert.Equal(1, Page(a, "furnishings"));
    }
}
