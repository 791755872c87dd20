/*
 * Checks forced placement: the game's refusal is bypassed only for 1x1 items, F7 turns that bypass
 * off and F8 places at the preview, while a forced place with nothing to place is blocked without
 * charging.
 */
using HangThatBasket;
using Xunit;

public class PlacementTests
{
    static int Placed(Apartment a, string name) =>
        System.Linq.Enumerable.Count(a.LivingRoom.furniture, c => c.clusterList[0].furniture.name == name);

    [Fact]
    public void A1x1IsPlacedWhereTheGameRefusesButBiggerItemsKeepItsChecks()
    {
        Apartment a = Host.Fresh().Run("shop Wall basket", "apply", "cursor wall", "click");
        Assert.Equal(1, Placed(a, "Wall basket"));
        Assert.Same(a.LivingRoom.nodes[4], a.LivingRoom.furniture[2].clusterList[0].anchorNode);
        // Money starts at 1000 and a Wall basket costs 50, so one placement leaves 950 and the
        // forced second one leaves 900.
        Assert.Equal(950, a.Pac.money);

        try
        {
            a.Run("shop Wall basket", "apply", "press F7", "click");
            Assert.False(Placement.IgnoreRestrictions.Value);
            Assert.Equal(1, Placed(a, "Wall basket"));
            a.Run("press F8");
            Assert.Equal(2, Placed(a, "Wall basket"));
            Assert.Equal(900, a.Pac.money);
        }
        finally { Placement.IgnoreRestrictions.Value = true; }

        // F8 does nothing for a Sofa, which is not 1x1, so it stays in placement mode until a
        // normal click on floor3 places it, taking money from 900 to 600.
        a.Run("shop Sofa", "apply", "click", "press F8");
        Assert.Equal(0, Placed(a, "Sofa"));
        Assert.True(a.Pac.furniturePlacementMode);
        a.Run("cursor floor3", "click");
        Assert.Equal(1, Placed(a, "Sofa"));
        Assert.Equal(600, a.Pac.money);
    }

    [Fact]
    public void APlacementWithNothingToPlaceIsBlockedAndCostsNothing()
    {
        Apartment a = Host.Fresh().Run("shop Wall basket", "apply", "press F8");
        Assert.Contains("[Warning:Hang That Basket] Blocked placing Wall basket: the game would charge you and then lose the item",
                        Host.Log.ToString());
        Assert.Equal(1000, a.Pac.money);
        Assert.True(a.Pac.furniturePlacementMode);
        Assert.Equal(0, Placed(a, "Wall basket"));
    }
}
