/*
 * Holds Harmony patches into the game's info box, level generation and aim code, together with
 * Tell, a small timer that keeps one message in the shared info box. Tell.Local records the text
 * and its expiry, and HoldToldText lets only that text through until then. Tell.Tick, called from
 * item Update methods, rewrites the text each frame.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace LobCorpItems
{
    // ============================== THE ON-SCREEN MESSAGES ==============================
    // ItemInfoUI.ItemInfoText is one shared box that every item, hint and pickup writes to, so a timed
    // message would be overwritten by other writers. While a held message is in its window, this prefix
    // drops any other write.
    [HarmonyPatch]
    internal static class Patches
    {
        // A Harmony patch on the shared text writer. While a held message is in its window, any other
        // write is dropped.
        [HarmonyPatch(typeof(ItemInfoUI), "ItemInfoText")]
        [HarmonyPrefix]
        private static bool HoldToldText(string message)
        {
            string showing = Tell.ShowingNow;
            // Returning false skips the original method. Tell.Local records its text before
            // writing, so its own call passes.
            return showing == null || message == showing;
        }

        // Runs when a level has finished generating.
        [HarmonyPatch(typeof(LevelGenerator), "GenerateDoneApply")]
        [HarmonyPostfix]
        private static void LevelReady()
        {
            // Errors are logged and swallowed, so an exception here does not escape into the
            // game's level-finished handler.
            try { DontTouchMe.LevelReady(); }
            catch (Exception err) { Plugin.Log.LogError("Don't Touch Me: " + err); }
        }

        // Without hands there is nothing to grab with, so the grab cues are replaced by the plain aim state.
        [HarmonyPatch(typeof(Aim), "SetState")]
        [HarmonyPrefix]
        private static void NoGrabHintWithoutHands(ref Aim.State _state)
        {
            // Only the grab-related cues are changed, and every other state passes through as it
            // is.
            if (_state != Aim.State.Grabbable && _state != Aim.State.Dark && _state != Aim.State.Unknown
                && _state != Aim.State.Destroy && _state != Aim.State.Stackable)
                return;
            if (Limbs.LocalHandless) _state = Aim.State.Examine;
        }
    }

    internal static class Tell
    {
        // Shows a message in the item info box for a number of seconds of game time.
        private static string showing;
        private static float until;

        /// <summary>
        /// Past the deadline this reads null even though showing is never cleared, so the hold ends
        /// by itself.
        /// </summary>
        internal static string ShowingNow => showing != null && Time.time < until ? showing : null;

        internal static void Local(string text, float seconds = 3f)
        {
            if (!ItemInfoUI.instance) return;
            showing = text;
            // A new message replaces any held one and restarts the window. The default window is 3
            // seconds.
            until = Time.time + seconds;
            ItemInfoUI.instance.ItemInfoText(null, text, false);
        }

        // Re-write the held text every frame while it is showing, so it stays up for its whole window.
        internal static void Tick()
        {
            string msg = ShowingNow;
            if (msg != null && ItemInfoUI.instance) ItemInfoUI.instance.ItemInfoText(null, msg, false);
        }
    }
}
