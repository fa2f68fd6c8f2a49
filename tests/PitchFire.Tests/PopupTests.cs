/*
 * Exercises PopupManager by reading and clicking the children of its "Popup" object rather than
 * calling its internals. Each test shows a PopupContent, checks the title, message and button
 * state by child path, and invokes button clicks to drive the chosen callbacks. The base
 * constructor resets the engine before this constructor runs, so each test builds its manager in
 * an empty scene.
 */
using TMPro;
using Unity.FPS.Party;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PitchFire.Tests
{
    // The popup every job uses for its messages and choices.
    public class PopupTests : TestGame
    {
        /// <summary>
        /// Every helper below goes through this lookup, so the child names "Popup", "Title",
        /// "Message" and the button names are the contract these tests pin down.
        /// </summary>
        static Transform Popup() => PopupManager.Instance.transform.Find("Popup");

        static Button Button(string name) => Popup().Find(name).GetComponent<Button>();

        static string Text(string path) => Popup().Find(path).GetComponent<TextMeshProUGUI>().text;

        public PopupTests()
        {
            // PopupManager.Instance and the static calls need a live component, so a manager is
            // created for every test after the engine reset.
            new GameObject("PopupManager").AddComponent<PopupManager>();
        }

        [Fact]
        public void YesButtonRunsItsActionAndClosesThePopup()
        {
            string chosen = null;
            // Because this popup has yes and no callbacks, it counts as a choice popup, and
            // YesLabel replaces the default text on the yes button.
            PopupManager.Popup_Show(new PopupContent("MATCH STILL IN PROGRESS", "Reconnect?", false,
                onYes: () => chosen = "yes", onNo: () => chosen = "no") { YesLabel = "RECONNECT" });

            Assert.True(PopupManager.IsOpen);
            Assert.Equal("MATCH STILL IN PROGRESS", Text("Title"));
            Assert.Equal("Reconnect?", Text("Message"));
            Assert.Equal("RECONNECT", Text("YesButton/Label"));
            // A popup that offers choices hides the single Ok button.
            Assert.False(Button("OkButton").gameObject.activeSelf);

            // Invoking onClick runs the registered listeners exactly as a real click would.
            Button("YesButton").onClick.Invoke();
            Assert.Equal("yes", chosen);
            // Without KeepOpenOnChoice, a choice runs its callback and then closes the popup.
            Assert.False(PopupManager.IsOpen);
        }

        [Fact]
        public void DismissPopupShowsOnlyOk()
        {
            // With dismissPopupButtonEnabled set, only Ok is offered, and pressing it closes the
            // popup.
            PopupManager.Popup_Show(new PopupContent("NOT READY", "Wait.", dismissPopupButtonEnabled: true));
            Assert.True(Button("OkButton").gameObject.activeSelf);
            Assert.False(Button("YesButton").gameObject.activeSelf);
            Assert.False(Button("NoButton").gameObject.activeSelf);
            Button("OkButton").onClick.Invoke();
            Assert.False(PopupManager.IsOpen);
        }

        [Fact]
        public void OnePopupAtATimeAndKeepOpenOnChoice()
        {
            // With no callbacks and no Ok button, nothing here can close the popup, so only code
            // can close it.
            PopupManager.Popup_Show(new PopupContent("REBUILDING PARTY", "", false));
            Assert.False(Button("YesButton").gameObject.activeSelf); // status popup: code closes it
            Assert.False(Button("NoButton").gameObject.activeSelf);

            int declined = 0;
            // Showing a second popup replaces the first, as the new title shows. KeepOpenOnChoice
            // leaves it open after No, so it can go on being updated.
            PopupManager.Popup_Show(new PopupContent("MATCH FOUND", "", false, () => { }, () => declined++)
                { KeepOpenOnChoice = true });
            Assert.Equal("MATCH FOUND", Text("Title"));
            Button("NoButton").onClick.Invoke();
            Assert.Equal(1, declined);
            Assert.True(PopupManager.IsOpen);

            // Locks the choices while the popup stays visible. The message can still be changed in
            // place afterwards.
            PopupManager.SetChoicesInteractable(false);
            Assert.False(Button("YesButton").interactable);
            PopupManager.UpdateDescription("1/2 PLAYERS ACCEPTED");
            Assert.Equal("1/2 PLAYERS ACCEPTED", Text("Message"));
            PopupManager.Popup_Close();
            Assert.False(PopupManager.IsOpen);
        }
    }
}
