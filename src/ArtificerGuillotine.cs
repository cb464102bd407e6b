/*
 * Raises the frozen-execute threshold when the attacker carries the elite-execute item, and makes
 * the health bar show a matching threshold. Awake binds the config, reads the scale rate once and
 * installs two IL hooks. One hook, on HealthComponent.TakeDamage, replaces the 0.3 constant in the
 * frozen check with a value computed from the attacker's body. The other, on
 * HealthBar.UpdateBarInfos, overwrites the cull-fraction local with a value computed from the
 * viewer's body. If a hook's instruction pattern is not found, it logs an error and emits nothing.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using R2API.Utils;
using RoR2;
using RoR2.UI;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using UnityEngine;

namespace SyraNia
{
    [BepInDependency(R2API.R2API.PluginGUID)]
    [BepInPlugin("com.SyraNia.ArtificerGuillotine", "ArtificerGuillotine", "1.0.0")]
    public class ArtificerGuillotine : BaseUnityPlugin
    {
        public void Awake()
        {
            // Init must run before IceScaleRate is read, because the getter dereferences the bound
            // entry. The rate is captured by both closures as a plain float, so it is fixed for
            // the whole session.
            ConfigLoader.Init(this.Config);
            float scaleRate = ConfigLoader.IceScaleRate;

            // Change freeze execute level based on Old Guillotine
            IL.RoR2.HealthComponent.TakeDamage += (il) =>
            {
                ILCursor c = new ILCursor(il);
                // Matches the frozen branch: this.isInFrozenState is tested, then local 56 is
                // compared with 0.3. MoveType.After places the cursor just past the bge.un.
                bool ILFound = c.TryGotoNext(MoveType.After,
                    x => x.MatchLdarg(0),
                    x => x.MatchCallOrCallvirt<HealthComponent>("get_isInFrozenState"),
                    x => x.MatchBrfalse(out _),
                    x => x.MatchLdloc(56),
                    x => x.MatchLdcR4(0.3f),
                    x => x.MatchBgeUn(out _));

                if (ILFound)
                {
                    // Removes the ldc.r4 0.3f after the match, whose value the stock code stores as the threshold; the delegate's result is stored instead.
                    c.Remove();
                    c.Emit(OpCodes.Ldloc_1); // Attacker Body Instance
                    c.EmitDelegate<Func<CharacterBody, float>>(cb =>
                    {
                        // Unity's bool conversion also treats destroyed objects as missing. A
                        // missing body, master or inventory falls back to the stock 0.3.
                        if (cb && cb.master && cb.master.inventory)
                        {
                            var executeHpItemCount = cb.master.inventory.GetItemCount(RoR2Content.Items.ExecuteLowHealthElite);
                            if (executeHpItemCount > 0)
                            {
                                // With a rate of 0.7 and an executeEliteHealthFraction of 0.2, the
                                // threshold is 0.3 + 0.14 = 0.44. A rate of 0 restores the stock
                                // threshold.
                                return 0.3f + scaleRate * cb.executeEliteHealthFraction;
                            }
                        }
                        return 0.3f;
                    });
                } else
                {
                    Logger.LogError("ArtiGuill: Failed to apply IL Patch");
                }
            };

            // Change the health bar indicator to match
            IL.RoR2.UI.HealthBar.UpdateBarInfos += (il) =>
            {
                ILCursor c = new ILCursor(il);

                // Stops right after victimInfo.cullFraction is stored into local 5, so the
                // injected code can overwrite that local before it is read.
                bool ILDefaultFound = c.TryGotoNext(MoveType.After,
                    x => x.MatchLdloc(1),
                    x => x.MatchLdfld("RoR2.HealthComponent/HealthBarValues", "cullFraction"),
                    x => x.MatchStloc(5)
                );
                if (ILDefaultFound)
                {
                    
                    var lblSkipInjectedCode = c.DefineLabel();
                    // if(victimInfo.cullFraction != 0) // If no Freeze cull, don't bother
                    c.Emit(OpCodes.Ldloc_1); // Load 'victimInfo'
                    c.Emit(OpCodes.Ldfld, Reflection.GetFieldCached(typeof(HealthComponent.HealthBarValues), "cullFraction")); // Load 'victimInfo.cullfraction'
                    c.Emit(OpCodes.Ldc_R4, 0f);
                    // A cull fraction of 0 means this victim has no freeze cull, and the bar keeps
                    // its stock value.
                    c.Emit(OpCodes.Beq_S, lblSkipInjectedCode); // if cullFraction == 0, skip

                    // if (viewerBody == null), skip
                    c.Emit(OpCodes.Ldarg_0); // Load this:RoR2.UI.HealthBar
                    c.Emit(OpCodes.Ldfld, Reflection.GetFieldCached(typeof(HealthBar), "viewerBody")); // Load Object viewerBody:RoR2.CharacterBody
                    // Calls UnityEngine.Object's implicit bool operator, which is false for null
                    // or destroyed objects.
                    c.Emit(OpCodes.Call, typeof(UnityEngine.Object).GetMethod("op_Implicit", (System.Reflection.BindingFlags)(-1)));
                    c.Emit(OpCodes.Brfalse_S, lblSkipInjectedCode); // Skip if viewerBody = null

                    // cullFraction = 0.3f + viewerBody.executeEliteHealthFraction * scaleRate;
                    c.Emit(OpCodes.Ldarg_0); // Load this:RoR2.UI.HealthBar
                    c.Emit(OpCodes.Ldfld, Reflection.GetFieldCached(typeof(HealthBar), "viewerBody")); // Load Object viewerBody:RoR2.CharacterBody
                    // This path does not check the viewer's inventory. It reads
                    // executeEliteHealthFraction directly.
                    c.Emit(OpCodes.Callvirt, typeof(CharacterBody).GetMethod("get_executeEliteHealthFraction")); // Load Object: executeEliteHealthFraction CharacterBody
                    c.Emit(OpCodes.Ldc_R4, scaleRate);                                                                            // Load Object: ScaleRate
                    c.Emit(OpCodes.Mul);                                                                                          // Multiply stack elements
                    c.Emit(OpCodes.Ldc_R4, 0.3f);                                                                                 // Load constant 0.3f
                    c.Emit(OpCodes.Add);                                                                                          // Add stack elements
                    // Index 5 is the same local as the stloc matched above.
                    c.Emit(OpCodes.Stloc, il.Body.Variables[5]); // Store the result in the cullFraction local

                    // Both skip branches land here, on the first stock instruction after the
                    // store.
                    c.MarkLabel(lblSkipInjectedCode);

                }
                else {
                    // Dumps the whole method's IL to the Unity log, so the mismatch can be
                    // inspected.
                    Debug.Log(il.ToString());
                    Logger.LogError("ArtiGuill: Failed to apply IL health bar patch");
                }
            };
        }
    }

    /// <summary>
    /// Holds the bound config entry statically, so the plugin can read it without a ConfigFile
    /// reference.
    /// </summary>
    class ConfigLoader
    {
        internal static BepInEx.Configuration.ConfigEntry<float> IceScaleRateConfig { get; set; }

        public static float IceScaleRate
        {
            get => IceScaleRateConfig.Value;
        }

        public static void Init(BepInEx.Configuration.ConfigFile config)
        {
            // Creates the entry in the plugin's config file with a default of 0.7, or reads the
            // value already saved there.
            IceScaleRateConfig = config.Bind<float>("General Settings",
                                    "Old Guillotine Linear Scaling Multiplier",
                                    0.7f,
                                    "How much the Freeze Execute threshold scales with Old Guillotine's threshold.\n(Set this value to 0.0 to disable).");

        }
    }
}
