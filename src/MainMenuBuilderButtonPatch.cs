/*
 * A Harmony postfix on MainMenuController.BuildUI uses reflection to read the controller's private
 * UIDocument and find its QuitBtn. It then builds a new button and places it right before QuitBtn
 * in the same parent. The button copies QuitBtn's classes and gets its subtitle through the
 * controller's own MenuItem method. Clicking it opens MapBuilderScreen. Any failure is logged and
 * leaves the menu as the game built it.
 */
using System;
using System.Reflection;
using GraveyardOrbit;
using HarmonyLib;
using UnityEngine.UIElements;

namespace GraveBuilder
{
    // Adds a "MAP BUILDER" button to the title screen, just before QUIT.
    // The button carries the QuitBtn's own menu-item classes, so it looks like the other menu items.
    [HarmonyPatch(typeof(MainMenuController), "BuildUI")]
    internal static class MainMenuBuilderButtonPatch
    {
        private const string ButtonName = "MapBuilderBtn";

        /// <summary>
        /// Both lookups run once, when the class loads, and give null if nothing is found; Postfix
        /// checks them before any use.
        /// </summary>
        private static readonly FieldInfo DocField =
            AccessTools.Field(typeof(MainMenuController), "_doc");
        private static readonly MethodInfo MenuItemMethod =
            AccessTools.Method(typeof(MainMenuController), "MenuItem", new[] { typeof(Button), typeof(string) });

        private static void Postfix(MainMenuController __instance)
        {
            try
            {
                if (DocField == null || MenuItemMethod == null)
                {
                    Plugin.Log.LogError("MapBuilder: MainMenuController._doc or MenuItem(Button, string) not found; no title-screen button.");
                    return;
                }

                var doc = DocField.GetValue(__instance) as UIDocument;
                var root = doc?.rootVisualElement;
                var quitBtn = root?.Q<Button>("QuitBtn");
                // The parent is needed both to find QuitBtn's index and to insert, so a QuitBtn
                // with no parent counts as missing.
                if (quitBtn?.parent == null)
                {
                    Plugin.Log.LogWarning("MapBuilder: main menu has no QuitBtn; no title-screen button.");
                    return;
                }
                // If BuildUI runs again on the same root, the lookup by name finds the earlier
                // button and stops here.
                if (root.Q<Button>(ButtonName) != null) return; // never add it twice

                var btn = new Button { name = ButtonName };
                btn.text = Loc.T("gravebuilder.titlescreen.button_title", "MAP BUILDER");
                foreach (string cls in quitBtn.GetClasses())
                    if (cls != "menu-item--on") btn.AddToClassList(cls);

                MenuItemMethod.Invoke(__instance, new object[] { btn, Loc.T("gravebuilder.titlescreen.button_subtitle", "PAINT · SAVE · EXPORT") });
                btn.clicked += () => MapBuilderScreen.Open();
                // Inserting at QuitBtn's own index pushes QuitBtn down one slot: if QuitBtn is at
                // index 4, the new button takes index 4 and QuitBtn moves to 5.
                quitBtn.parent.Insert(quitBtn.parent.IndexOf(quitBtn), btn);
                Plugin.Log.LogInfo("MapBuilder: added MAP BUILDER to the title screen.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"MapBuilder: adding the title-screen button failed: {e}");
            }
        }
    }
}
