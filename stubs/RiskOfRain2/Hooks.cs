// Stand-in for MonoMod's generated On.RoR2 hooks: each hook is called with the next one as orig, the
// hook added last first and the game's own method last; hooks of a destroyed plugin are skipped.
using System;
using System.Collections.Generic;

namespace On.RoR2
{
    public static class PickupDisplay
    {
        public delegate void orig_RebuildModel(global::RoR2.PickupDisplay self);
        public delegate void hook_RebuildModel(orig_RebuildModel orig, global::RoR2.PickupDisplay self);
        public delegate void orig_Update(global::RoR2.PickupDisplay self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.PickupDisplay self);

        private static readonly List<hook_RebuildModel> RebuildModelHooks = new List<hook_RebuildModel>();
        private static readonly List<hook_Update> UpdateHooks = new List<hook_Update>();

        public static event hook_RebuildModel RebuildModel
        {
            add => RebuildModelHooks.Add(value);
            remove => RebuildModelHooks.Remove(value);
        }

        public static event hook_Update Update
        {
            add => UpdateHooks.Add(value);
            remove => UpdateHooks.Remove(value);
        }

        internal static void CallRebuildModel(global::RoR2.PickupDisplay self, orig_RebuildModel game) =>
            Chain(RebuildModelHooks, game, (hook, inner) => target => hook(inner, target))(self);

        internal static void CallUpdate(global::RoR2.PickupDisplay self, orig_Update game) =>
            Chain(UpdateHooks, game, (hook, inner) => target => hook(inner, target))(self);

        private static TOrig Chain<THook, TOrig>(List<THook> hooks, TOrig game, Func<THook, TOrig, TOrig> wrap) where THook : Delegate
        {
            TOrig next = game;
            foreach (THook hook in hooks)
            {
                // A hook whose plugin was destroyed with its scene is left out.
                if (hook.Target is UnityEngine.Object owner && !owner) continue;
                next = wrap(hook, next);
            }
            return next;
        }
    }
}
