/*
 * Checks two button rules of the select view on a freshly started engine. A pressed button takes
 * no further click until revertButton is called. A disabled button neither runs its action nor
 * hides the view, and it does not count toward CanSelect.
 */
using UnityEngine;
using Xunit;

public class ButtonRuleTests {
    /// <summary>
    /// Restarts the engine on the project resources and spawns the SelectView prefab under the new
    /// scene's Canvas, so each test gets a view no other test has touched.
    /// </summary>
    static SelectView NewView() {
        Game.Start(Game.ProjectResources);
        return Object.Instantiate(Resources.Load<SelectView>("Prefabs/Common/SelectView"), GameObject.Find("Canvas").transform);
    }

    [Fact]
    public void PressedButtonWaitsForRevert() {
        SelectView view = NewView();
        int runs = 0, clicks = 0;
        DefaultButton button = view.AddButton("はい", () => runs++);
        button.AddClickedCallback(() => clicks++);
        view.Show(false);
        EngineHost.Click(button.gameObject);
        EngineHost.Click(button.gameObject);
        // The second click comes before any revert, so both the action and the extra callback stay
        // at one run each.
        Assert.Equal((1, 1), (runs, clicks));

        button.revertButton();
        EngineHost.Click(button.gameObject);
        Assert.Equal((1, 2), (runs, clicks)); // the view is hidden: only the button's own callback
        Game.AssertNoErrors();
    }

    [Fact]
    public void DisabledButtonTakesNoClick() {
        SelectView view = NewView();
        int runs = 0;
        DefaultButton off = view.AddButton("いいえ", () => runs += 10, "disabled");
        // A view whose only button is "disabled" reports that nothing can be selected; adding one
        // enabled button makes CanSelect true.
        Assert.False(view.CanSelect());
        DefaultButton on = view.AddButton("はい", () => runs++, "sub_option");
        Assert.True(view.CanSelect());

        view.Show(false);
        EngineHost.Click(off.gameObject);
        Assert.Equal(0, runs);
        Assert.True(view.isShown);
        EngineHost.Click(on.gameObject);
        Assert.Equal(1, runs);
        Game.AssertNoErrors();
    }
}
