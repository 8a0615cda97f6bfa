/*
 * runs after the stock overtime list is filled and appends a localized header plus one row per
 * contract that StructuresInjectPatch reports as injected. the private members it calls are looked
 * up once by reflection, and if a required one is missing it logs and adds nothing. any exception
 * is logged rather than thrown into the game.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GraveFramework;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using HarmonyLib;
using UnityEngine.UIElements;

namespace GraveBuilder
{
    // the stock contracts overtime list is one contiguous block. the
    // injected contracts get their own header + rows appended at the END
    // of the list.
    [HarmonyPatch(typeof(ModeSelectController), "FillOvertimeList")]
    internal static class ContractsCustomMapsPatch
    {
        /// <summary>
        /// each handle is null when the member isn't found, which Postfix checks before touching
        /// the list.
        /// </summary>
        private static readonly FieldInfo ListField = AccessTools.Field(typeof(ModeSelectController), "_list");
        private static readonly MethodInfo ListHeaderMethod = AccessTools.Method(
            typeof(ModeSelectController), "ListHeader", new Type[] { typeof(string) });
        private static readonly MethodInfo AddRowMethod = AccessTools.Method(
            typeof(ModeSelectController), "AddRow",
            new Type[] { typeof(VisualElement), typeof(StructureDef), typeof(bool) });
        private static readonly MethodInfo PaintRowsMethod = AccessTools.Method(
            typeof(ModeSelectController), "PaintRows");

        private static void Postfix(ModeSelectController __instance)
        {
            try
            {
                // PaintRowsMethod is left out here because the repaint is optional and called with
                // ?. below.
                if (ListField == null || ListHeaderMethod == null || AddRowMethod == null)
                {
                    Plugin.Log.LogError("CustomMaps: ModeSelectController._list, ListHeader(string) or AddRow(VisualElement, StructureDef, bool) not found; no CUSTOM MAPS section.");
                    return;
                }
                // a null or non-VisualElement _list quietly skips the section.
                if (!(ListField.GetValue(__instance) is VisualElement list)) return;

                StructureDef[] contracts = StructureCatalog.I?.Contracts;
                if (contracts == null) return;

                List<StructureDef> injected = new List<StructureDef>();
                // rows keep catalog order; null entries are skipped.
                foreach (StructureDef d in contracts)
                    if (d != null && StructuresInjectPatch.IsInjected(d.id)) injected.Add(d);
                // with nothing injected no header is added, so the stock list is unchanged.
                if (injected.Count == 0) return;

                // ListHeader is static, hence the null target.
                list.Add((VisualElement)ListHeaderMethod.Invoke(null, new object[]
                {
                    Loc.T("gravebuilder.contracts.custom_maps_header", "CUSTOM MAPS"),
                }));
                foreach (StructureDef def in injected)
                    AddRowMethod.Invoke(__instance, new object[] { list, def, false });

                // repaint the rows now that the section has been appended.
                PaintRowsMethod?.Invoke(__instance, null);
            }
            catch (Exception ex)
            {
                // catching here keeps the stock list usable even when adding the section fails.
                Plugin.Log.LogError("CustomMaps: adding the CUSTOM MAPS section failed: " + ex);
            }
        }
    }
}
