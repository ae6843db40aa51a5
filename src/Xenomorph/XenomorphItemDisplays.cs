/*
 * Builds the item display rules for a body prefab in two stages. First it merges display groups
 * borrowed from two other body prefabs into the model's own set. Then it overrides individual
 * placements item by item. Apply hands the prefab to PopulatePrefab, which finds the
 * CharacterModel and asks PopulateFromBody for a working list. That list holds the model's own
 * groups, then groups copied from the asset held as commandoPrefab (filtered by bone and scaled by
 * ten), then groups from the asset held as mercPrefab for keys still absent. A long run of
 * UpdateDisplayRule calls rewrites rules in that list by key name, and the list is finally written
 * back as the model's group array. The overrides can only reach groups already in the list, so the
 * merge has to run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Xenomorph
{
    /// <summary>
    /// Static with no fields, so each Apply call works only on the prefab it is given and on lists
    /// built during that call.
    /// </summary>
    internal static class XenomorphItemDisplays
    {
        /// <summary>
        /// Entry point. The prefab needs a ModelLocator whose modelTransform carries a
        /// CharacterModel with an itemDisplayRuleSet and a ChildLocator on the same object, because
        /// each of these is read without a null check.
        /// </summary>
        public static void Apply(GameObject bodyPrefab)
        {
            PopulatePrefab(bodyPrefab);
        }

        /// <summary>
        /// Returns a new list that starts with the model's own groups, followed by borrowed groups
        /// in source order. useCommando switches only the first borrowing pass; the second pass
        /// always runs. The model's rule set is only read here; nothing in this method assigns to
        /// it.
        /// </summary>
        private static List<ItemDisplayRuleSet.KeyAssetRuleGroup> PopulateFromBody(CharacterModel model, bool useCommando = true)
        {
            // Reused for both source bodies: it holds the first source's groups, and is later
            // reassigned to hold the second source's groups.
            ItemDisplayRuleSet.KeyAssetRuleGroup[] defRuleGroups;

            // Loads the first source body prefab by its Addressables key; the CharacterModel under
            // it supplies the groups for the first pass.
            AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>("64ee0a4463fdfdc41ac7a06c8f5f2f0f");
            // WaitForCompletion blocks until the load finishes, so the prefab can be used on the
            // next line and the whole method runs synchronously.
            GameObject commandoPrefab = handle.WaitForCompletion();
            ModelLocator commandoLocator = commandoPrefab.GetComponent<ModelLocator>();
            // Reaches the source's groups the same way PopulatePrefab reaches the target's:
            // ModelLocator, then modelTransform, then the CharacterModel's rule set.
            defRuleGroups = commandoLocator.modelTransform.GetComponent<CharacterModel>().itemDisplayRuleSet.keyAssetRuleGroups;

            // ToList copies the model's current groups into a new list, so appending borrowed
            // groups does not touch the model's array until PopulatePrefab assigns the list back.
            // The rules arrays inside these groups are still the very same array objects as in the
            // model's set.
            List<ItemDisplayRuleSet.KeyAssetRuleGroup> itemDisplayRuleGroups = model.itemDisplayRuleSet.keyAssetRuleGroups.ToList();
            // The ChildLocator on the model answers whether a bone name exists on this body; the
            // first pass uses it to filter groups by their first rule's bone.
            ChildLocator cl = model.GetComponent<ChildLocator>();

                // A source group is copied only if three things hold: it has rules, the model's
                // own set has no group with the same key asset, and its first rule's bone passes
                // the filter below or its name is exempt.
                if (useCommando)
                {
                    for (int i = 0; i < defRuleGroups.Length; i++)
                    {
                        ItemDisplayRuleSet.KeyAssetRuleGroup defGroup = defRuleGroups[i];
                        // Empty source groups are skipped, so an item with no display on the
                        // source body adds nothing in this pass.
                        if (!defGroup.displayRuleGroup.isEmpty)
                        {
                            // The duplicate check reads the model's own array, not the growing
                            // list. A key already on the model keeps the model's group, and the
                            // source group for it is dropped.
                            if (!model.itemDisplayRuleSet.keyAssetRuleGroups.Any(x => x.keyAsset == defGroup.keyAsset))
                            {
                                // Only the first rule's bone decides the filter; the group's later
                                // rules are copied without their bones being checked.
                                ItemDisplayRule firstRule = defGroup.displayRuleGroup.rules.FirstOrDefault();
                                string childName = firstRule.childName;
                                // Excluded when the first bone name is null or empty, when the
                                // ChildLocator returns no child of that name (a missing Unity
                                // object converts to false), or when the name is one of the five
                                // listed. For example, a first rule on "Chest" is excluded even if
                                // this model has a Chest child.
                                bool excluded = string.IsNullOrEmpty(childName) || !cl.FindChild(childName) || (childName == "Base" || childName == "Stomach" || childName == "Chest" || childName == "GunL" || childName == "GunR");
                                // Bear, BearVoid and KnockBackHitEnemies are taken whatever the
                                // filter says; they are matched by the key asset's name. An
                                // excluded group is not lost for good: the second pass checks the
                                // list, where that key is still absent, and may take it from the
                                // other body.
                                if (!excluded || (defGroup.keyAsset.name == "Bear" || defGroup.keyAsset.name == "BearVoid" || defGroup.keyAsset.name == "KnockBackHitEnemies"))
                                {
                                    // A new array is built for each imported group. Replacing an
                                    // element in it later through UpdateDisplayRule therefore
                                    // replaces nothing in the source body's array.
                                    ItemDisplayRule[] newRules = new ItemDisplayRule[defGroup.displayRuleGroup.rules.Length];
                                    for (int j = 0; j < newRules.Length; j++)
                                    {
                                        firstRule = defGroup.displayRuleGroup.rules[j];
                                        // Position and scale are both multiplied by ten, while
                                        // angles are kept. A source rule with localPos (0.1, 0.25,
                                        // 0) and localScale (0.2, 0.2, 0.2) becomes (1, 2.5, 0)
                                        // and (2, 2, 2). The second pass applies no such factor.
                                        firstRule.localScale *= 10;
                                        firstRule.localPos *= 10;
                                        newRules[j] = firstRule;
                                    }

                                    // Appended after the model's own groups, so the list keeps the
                                    // model's groups first and borrowed ones after, in source
                                    // order.
                                    itemDisplayRuleGroups.Add(new ItemDisplayRuleSet.KeyAssetRuleGroup
                                    {
                                        keyAsset = defGroup.keyAsset,
                                        displayRuleGroup = new DisplayRuleGroup
                                        {
                                            rules = newRules
                                        }
                                    });
                                }
                            }
                        }
                    }
                }

            // Second source body, loaded and waited on the same way. Its groups fill in any key
            // still missing after the model's own groups and the first pass.
            handle = Addressables.LoadAssetAsync<GameObject>("609884225de8fa04eab2950d21322a6a");
            GameObject mercPrefab = handle.WaitForCompletion();
            ModelLocator mercLocator = mercPrefab.GetComponent<ModelLocator>();
            // defRuleGroups now points at the second source's groups; the first source's array is
            // no longer referenced after this line.
            defRuleGroups = mercLocator.modelTransform.GetComponent<CharacterModel>().itemDisplayRuleSet.keyAssetRuleGroups;

            List<string> missingBones = new List<string>();
            for (int i = 0; i < defRuleGroups.Length; i++)
            {
                ItemDisplayRuleSet.KeyAssetRuleGroup defGroup = defRuleGroups[i];
                // Empty groups are skipped here too, so this pass adds only groups that carry at
                // least one rule.
                if (!defGroup.displayRuleGroup.isEmpty)
                {
                    // Unlike the first pass, this check runs against the growing list. A key that
                    // came from the model or from the first source is never taken a second time.
                    if (!itemDisplayRuleGroups.Any(x => x.keyAsset == defGroup.keyAsset))
                    {
                        ItemDisplayRule firstRule = defGroup.displayRuleGroup.rules.FirstOrDefault();
                        string childName = firstRule.childName;
                        // The only filter here is a non-empty bone name on the first rule. There
                        // is no exclusion list and no exemption by item name. The group is
                        // appended whatever the ChildLocator reports, and its rules keep the
                        // source body's own positions and scales.
                        if (!string.IsNullOrEmpty(childName))
                        {
                            // A fresh array per group again, so element writes made later by
                            // UpdateDisplayRule stay inside this list's copy.
                            ItemDisplayRule[] newRules = new ItemDisplayRule[defGroup.displayRuleGroup.rules.Length];
                            for (int j = 0; j < newRules.Length; j++)
                            {
                                firstRule = defGroup.displayRuleGroup.rules[j];
                                newRules[j] = firstRule;

                                if (!cl.FindChild(firstRule.childName))
                                {
                                    missingBones.Add(childName);
                                }
                            }

                            itemDisplayRuleGroups.Add(new ItemDisplayRuleSet.KeyAssetRuleGroup
                            {
                                keyAsset = defGroup.keyAsset,
                                displayRuleGroup = new DisplayRuleGroup
                                {
                                    rules = newRules
                                }
                            });
                        }
                    }
                }
            }

            // The order is model groups, then first-source additions, then second-source
            // additions. The UpdateDisplayRule overloads pick with First, so if two groups carried
            // key assets with the same name, the earlier one in this order would be edited.
            return itemDisplayRuleGroups;
        }
            

        
        /// <summary>
        /// Order matters here. The merged list must exist before the overrides, because
        /// UpdateDisplayRule edits only groups it finds in the list. The list must also be written
        /// back at the end for any imported group to reach the model.
        /// </summary>
        private static void PopulatePrefab(GameObject prefab)
        {
            ModelLocator modelLocator = prefab.GetComponent<ModelLocator>();
            // The target model is reached exactly as the source bodies are: the body prefab's
            // ModelLocator, then the CharacterModel on its modelTransform.
            CharacterModel model = modelLocator.modelTransform.GetComponent<CharacterModel>();

            // Called with useCommando left at its default of true, so both borrowing passes run.
            List<ItemDisplayRuleSet.KeyAssetRuleGroup> itemDisplayRuleGroups = PopulateFromBody(model);
			foreach (ItemDisplayRuleSet.KeyAssetRuleGroup rule in itemDisplayRuleGroups)
            {
            }

            #region Updated Displays

            // Each call replaces the first rule (or first two rules, or the rule at the index it
            // gives) of the group stored under that key. Keys absent from the list are silently
            // ignored, so a misspelled key changes nothing and reports nothing. Calls run in
            // order, so for a rule set more than once, the last call's values are the ones kept.
            UpdateDisplayRule(itemDisplayRuleGroups, "ArmorPlate", new ItemDisplayRule
            {
                childName = "CalfR",
                localPos = new(-2.31955f, -2.68459f, 0.18731f),
                localAngles = new(346.2268f, 85.95392f, 8.06693f),
                localScale = new(15, 15, 15)
            });

            // TailEnd with zero position puts the follower at the bone's own origin. Angles (0,
            // 90, 90) turn it a quarter turn about the y and z axes, with scale 10 on each axis.
            UpdateDisplayRule(itemDisplayRuleGroups, "ArmorReductionOnHit", new ItemDisplayRule
            {
                childName = "TailEnd",
                localPos = new(0, 0, 0),
                localAngles = new(0, 90, 90),
                localScale = new(10, 10, 10)
            });

            // Angles are Euler degrees, and values above 180 stand for their negative equivalents.
            // For example, 346.2268 on the ArmorPlate rule is the same turn as -13.7732. TubeDLEnd
            // is one of the four tube end bones used in this list.
            UpdateDisplayRule(itemDisplayRuleGroups, "AttackSpeedAndMoveSpeed", new ItemDisplayRule
            {
                childName = "TubeDLEnd",
                localPos = new(-11.68639f, -3.04663f, 0.70486f),
                localAngles = new(87.20235f, 95.4001f, 170.6874f),
                localScale = new(10, 10, 10)
            });

            // Only rule 0 of this group is replaced. Any further rules keep the placement they had
            // after the merge: scaled by ten if the group came from the first source, or as on the
            // source body if it came from the second.
            UpdateDisplayRule(itemDisplayRuleGroups, "AttackSpeedOnCrit", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(-25.29014f, 13.01713f, -0.59205f),
                localAngles = new(0.52381f, 270.4514f, 359.8185f),
                localScale = new(35, 35, 35)
            });

            // Bone names in these literals are not checked against the ChildLocator the way the
            // first merge pass checks them, so a misspelled bone is written into the rule as it
            // stands.
            UpdateDisplayRule(itemDisplayRuleGroups, "AttackSpeedPerNearbyAllyOrEnemy", new ItemDisplayRule
            {
                childName = "Tail6",
                localPos = new(0, -2.75f, 0),
                localAngles = new(16.74179f, 7.72766f, 336.3343f),
                localScale = new(50, 50, 50)
            });

            // Stomach is one of the five bones the first pass refuses, yet an override may still
            // place a follower there. The bone filter only governs importing, and this call edits
            // a group that is already in the list by some other route.
            UpdateDisplayRule(itemDisplayRuleGroups, "AutoCastEquipment", new ItemDisplayRule
            {
                childName = "Stomach",
                localPos = new(19.18932f, 5.00593f, 5.17315f),
                localAngles = new(4.71718f, 307.6515f, 53.81115f),
                localScale = new(30, 30, 30)
            });

            // One of the few non-uniform scales. (22.59, 18.30, 32.65) stretches the follower by
            // different amounts along each of its local axes.
            UpdateDisplayRule(itemDisplayRuleGroups, "Bandolier", new ItemDisplayRule
            {
                childName = "ThighR",
                localPos = new(-31.12405f, 0.17227f, -1.31719f),
                localAngles = new(341.7671f, 105.8144f, 357.4478f),
                localScale = new(22.58802f, 18.30164f, 32.65282f)
            });

            // A uniform scale of about 44.08 on Chest; like every override, the followerPrefab,
            // its address, limbMask and ruleType still come from the rule being replaced.
            UpdateDisplayRule(itemDisplayRuleGroups, "BarrageOnBoss", new ItemDisplayRule
            {
                childName = "Chest",
                localPos = new(-12.91222f, 14.61445f, -4.04275f),
                localAngles = new(346.8306f, 170.8908f, 271.2691f),
                localScale = new(44.07788f, 44.07788f, 44.07788f)
            });

            // Chest is another bone the first pass filters out for imports, so this group reaches
            // the list from the model itself or from the second source.
            UpdateDisplayRule(itemDisplayRuleGroups, "BarrierOnKill", new ItemDisplayRule
            {
                childName = "Chest",
                localPos = new(7.25702f, -19.22507f, 7.58394f),
                localAngles = new(5.94342f, 96.41357f, 148.0054f),
                localScale = new(20, 20, 20)
            });

            // LowerArmL; the angles (5.72, 93.45, 168.24) are all under 180, so no wrap-around
            // applies to them.
            UpdateDisplayRule(itemDisplayRuleGroups, "BarrierOnOverHeal", new ItemDisplayRule
            {
                childName = "LowerArmL",
                localPos = new(-11.71516f, 4.65241f, -3.69544f),
                localAngles = new(5.71975f, 93.44962f, 168.2433f),
                localScale = new(10, 10, 10)
            });

            // Bear is one of the three names the first pass imports past the bone filter, so its
            // group can arrive from the first source even when that source placed it on an
            // excluded bone. This rule then sets it on Chest.
            UpdateDisplayRule(itemDisplayRuleGroups, "Bear", new ItemDisplayRule
            {
                childName = "Chest",
                localPos = new(-11.47674f, 34.55045f, -0.42507f),
                localAngles = new(274.274f, 53.13958f, 49.1146f),
                localScale = new(10, 10, 10)
            });

            // Holds exactly the same values as the Bear call above; a change meant for both must
            // be made in both calls, as they share nothing at run time.
            UpdateDisplayRule(itemDisplayRuleGroups, "BearVoid", new ItemDisplayRule
            {
                childName = "Chest",
                localPos = new(-11.47674f, 34.55045f, -0.42507f),
                localAngles = new(274.274f, 53.13958f, 49.1146f),
                localScale = new(10, 10, 10)
            });

            // A small uniform scale of 3 on Head, offset about 12 units along negative z from the
            // bone.
            UpdateDisplayRule(itemDisplayRuleGroups, "BeetleGland", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(9.68415f, 0.52769f, -11.96582f),
                localAngles = new(338.8719f, 8.58088f, 28.68303f),
                localScale = new(3, 3, 3)
            });

            // Scale 2 on Head with an angle of 236.58 on z, which equals -123.42.
            UpdateDisplayRule(itemDisplayRuleGroups, "Behemoth", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(25.02259f, -5.21896f, 13.14862f),
                localAngles = new(356.4865f, 9.11437f, 236.5791f),
                localScale = new(2, 2, 2)
            });

            // Angles (270, 359.32, 0) are close to (-90, -0.68, 0), so the follower is turned a
            // quarter turn back about x relative to Chest.
            UpdateDisplayRule(itemDisplayRuleGroups, "BleedOnHit", new ItemDisplayRule
            {
                childName = "Chest",
                localPos = new(-11.01887f, 30.91368f, 0.06771f),
                localAngles = new(270, 359.3211f, 0),
                localScale = new(20, 20, 20)
            });

            // Stomach again, with a scale of 2 and position (12.72, -6.08, -12.68).
            UpdateDisplayRule(itemDisplayRuleGroups, "BleedOnHitAndExplode", new ItemDisplayRule
            {
                childName = "Stomach",
                localPos = new(12.71986f, -6.0825f, -12.6834f),
                localAngles = new(6.23856f, 49.51119f, 167.0354f),
                localScale = new(2, 2, 2)
            });

            // Same placement as BleedOnHit, value for value, on a separate group.
            UpdateDisplayRule(itemDisplayRuleGroups, "BleedOnHitVoid", new ItemDisplayRule
            {
                childName = "Chest",
                localPos = new(-11.01887f, 30.91368f, 0.06771f),
                localAngles = new(270, 359.3211f, 0),
                localScale = new(20, 20, 20)
            });

            // ThighL, with a 91.93 degree turn on z and a scale of 3.
            UpdateDisplayRule(itemDisplayRuleGroups, "BonusGoldPackOnKill", new ItemDisplayRule
            {
                childName = "ThighL",
                localPos = new(-19.79045f, 3.1665f, -9.73229f),
                localAngles = new(11.94188f, 351.0081f, 91.927f),
                localScale = new(3, 3, 3)
            });

            // localPos (0, 11, 0) sits straight along the Head bone's y axis with no x or z
            // offset.
            UpdateDisplayRule(itemDisplayRuleGroups, "BoostAllStats", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(0, 11, 0),
                localAngles = new(80.58257f, 272.4287f, 183.1134f),
                localScale = new(35, 35, 35)
            });

            // ThighR with a scale of 15; the x angle of 79.37 nearly lays the follower flat
            // against the bone.
            UpdateDisplayRule(itemDisplayRuleGroups, "BossDamageBonus", new ItemDisplayRule
            {
                childName = "ThighR",
                localPos = new(-10.54526f, -0.75933f, 9.03143f),
                localAngles = new(79.36823f, 97.81184f, 276.4552f),
                localScale = new(15, 15, 15)
            });

            // Scale 1 leaves the follower at its prefab size, the smallest factor used in this
            // list, and zero position places it at the bone's origin.
            UpdateDisplayRule(itemDisplayRuleGroups, "BounceNearby", new ItemDisplayRule
            {
                childName = "Tail22",
                localPos = new(0, 0, 0),
                localAngles = new(90, 0, 0),
                localScale = new(1, 1, 1)
            });

            // TopSpine, scale 20; angles (273.48, 141.39, 122.17), where 273.48 equals -86.52.
            UpdateDisplayRule(itemDisplayRuleGroups, "ChainLightning", new ItemDisplayRule
            {
                childName = "TopSpine",
                localPos = new(8.60223f, 14.28172f, -0.13325f),
                localAngles = new(273.4753f, 141.393f, 122.1704f),
                localScale = new(20, 20, 20)
            });

            // Same placement as ChainLightning on its own group.
            UpdateDisplayRule(itemDisplayRuleGroups, "ChainLightningVoid", new ItemDisplayRule
            {
                childName = "TopSpine",
                localPos = new(8.60223f, 14.28172f, -0.13325f),
                localAngles = new(273.4753f, 141.393f, 122.1704f),
                localScale = new(20, 20, 20)
            });

            // Head, scale 15, offset (8.93, 10.83, -8.83).
            UpdateDisplayRule(itemDisplayRuleGroups, "Clover", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(8.92576f, 10.83165f, -8.82941f),
                localAngles = new(331.8452f, 262.7664f, 36.31676f),
                localScale = new(15, 15, 15)
            });

            // Same values as Clover; the two groups are still edited separately.
            UpdateDisplayRule(itemDisplayRuleGroups, "CloverVoid", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(8.92576f, 10.83165f, -8.82941f),
                localAngles = new(331.8452f, 262.7664f, 36.31676f),
                localScale = new(15, 15, 15)
            });

            // Keys are the key asset's name exactly as stored. When no group has this exact name,
            // the lookup retries with the prefix, here "DisplayAlienHead". If neither name
            // matches, nothing changes.
            UpdateDisplayRule(itemDisplayRuleGroups, "AlienHead", new ItemDisplayRule
            {
                childName = "Tail24",
                localPos = new(0, -2, 0),
                localAngles = new(270, 0, 0),
                localScale = new(30, 30, 30)
            });

            // Tail16 with a scale of 20; a y angle of 263.44 is the same as -96.56.
            UpdateDisplayRule(itemDisplayRuleGroups, "CooldownOnCrit", new ItemDisplayRule
            {
                childName = "Tail16",
                localPos = new(-1.39069f, -2.04517f, 0.27292f),
                localAngles = new(17.24277f, 263.4403f, 5.9187f),
                localScale = new(20, 20, 20)
            });

            // MuzzleMouth with an offset under two units and scale 1, the smallest placement in
            // the list by size.
            UpdateDisplayRule(itemDisplayRuleGroups, "CritDamage", new ItemDisplayRule
            {
                childName = "MuzzleMouth",
                localPos = new(-0.03783f, 0.3829f, -1.88808f),
                localAngles = new(342.7066f, 88.7336f, 273.787f),
                localScale = new(1, 1, 1)
            });

            // Two rules in one call pick the two-rule overload. Rule 0 goes on Head at scale 15,
            // and rule 1 on MuzzleMouth at scale 4, each keeping its own follower fields from the
            // rule it replaces.
            UpdateDisplayRule(itemDisplayRuleGroups, "CritGlasses", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(-29.61183f, 8.90543f, -0.14528f),
                localAngles = new(352.498f, 264.924f, 2.09376f),
                localScale = new(15, 15, 15)
            },
            new ItemDisplayRule
            {
                childName = "MuzzleMouth",
                localPos = new(0.90097f, 3.00059f, 0.10018f),
                localAngles = new(280.1822f, 281.9604f, 348.182f),
                localScale = new(4, 4, 4)
            });

            // Mirrors CritGlasses exactly, with both rules, on a separate group.
            UpdateDisplayRule(itemDisplayRuleGroups, "CritGlassesVoid", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(-29.61183f, 8.90543f, -0.14528f),
                localAngles = new(352.498f, 264.924f, 2.09376f),
                localScale = new(15, 15, 15)
            },
            new ItemDisplayRule
            {
                childName = "MuzzleMouth",
                localPos = new(0.90097f, 3.00059f, 0.10018f),
                localAngles = new(280.1822f, 281.9604f, 348.182f),
                localScale = new(4, 4, 4)
            });

            // Chest, scale 10; a y angle of 318.76 equals -41.24.
            UpdateDisplayRule(itemDisplayRuleGroups, "Crowbar", new ItemDisplayRule
            {
                childName = "Chest",
                localPos = new(6.1809f, -16.11282f, -10.46922f),
                localAngles = new(325.4332f, 318.7642f, 114.608f),
                localScale = new(10, 10, 10)
            });

            // ShoulderR with a scale of 30 and x angle 291.82, that is -68.18.
            UpdateDisplayRule(itemDisplayRuleGroups, "Dagger", new ItemDisplayRule
            {
                childName = "ShoulderR",
                localPos = new(-4.94294f, -2.27875f, 7.34359f),
                localAngles = new(291.8201f, 318.4521f, 343.2988f),
                localScale = new(30, 30, 30)
            });

            // RightClaw with a small offset under one unit on each axis and a scale of 2.
            UpdateDisplayRule(itemDisplayRuleGroups, "DeathMark", new ItemDisplayRule
            {
                childName = "RightClaw",
                localPos = new(0.14415f, 0.82935f, 0.86394f),
                localAngles = new(336.3885f, 186.9875f, 170.0061f),
                localScale = new(2, 2, 2)
            });

            // Stomach at scale 8, offset about 15 units down and 11 back from the bone.
            UpdateDisplayRule(itemDisplayRuleGroups, "DelayedDamage", new ItemDisplayRule
            {
                childName = "Stomach",
                localPos = new(-14.82435f, -15.68071f, -11.34339f),
                localAngles = new(38.30108f, 209.3033f, 76.31547f),
                localScale = new(8, 8, 8)
            });

            // Index is left at 0 here, and the next call targets rule 1 of the same group.
            // Together they update the first two rules as the two-rule overload would, except that
            // a missing rule 1 drops only the second call.
            UpdateDisplayRule(itemDisplayRuleGroups, "LunarSun", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(0.0f, -15f, 0f),
                localAngles = new(0.31179f, 1.33048f, 10.79704f),
                localScale = new(100f, 100f, 100f)
            });

            // Angles (0, 0, 0) keep this follower aligned with the Head bone's own axes, and index
            // 1 replaces the group's second rule.
            UpdateDisplayRule(itemDisplayRuleGroups, "LunarSun", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(11.26983f, -13.34821f, -1.52395f),
                localAngles = new(0, 0, 0),
                localScale = new(20, 20, 20)
            }, 1);

            // TubeULEnd at scale 20; the y angle of 195.92 equals -164.08.
            UpdateDisplayRule(itemDisplayRuleGroups, "EnergizedOnEquipmentUse", new ItemDisplayRule
            {
                childName = "TubeULEnd",
                localPos = new(-9.27707f, 1.06234f, 0.56412f),
                localAngles = new(354.4553f, 195.9165f, 5.39031f),
                localScale = new(20, 20, 20)
            });

            // TubeDREnd at scale 9.
            UpdateDisplayRule(itemDisplayRuleGroups, "EquipmentMagazine", new ItemDisplayRule
            {
                childName = "TubeDREnd",
                localPos = new(10.81502f, -1.49906f, -0.52836f),
                localAngles = new(354.3556f, 105.252f, 357.1594f),
                localScale = new(9, 9, 9)
            });

            // Shares every value with EquipmentMagazine but edits its own group.
            UpdateDisplayRule(itemDisplayRuleGroups, "FuelCellVoid", new ItemDisplayRule
            {
                childName = "TubeDREnd",
                localPos = new(10.81502f, -1.49906f, -0.52836f),
                localAngles = new(354.3556f, 105.252f, 357.1594f),
                localScale = new(9, 9, 9)
            });

            // Head at scale 10 with a z offset of 14.78.
            UpdateDisplayRule(itemDisplayRuleGroups, "ExecuteLowHealthElite", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(5.48049f, -9.65259f, 14.78208f),
                localAngles = new(351.3721f, 22.95112f, 359.7027f),
                localScale = new(10, 10, 10)
            });

            // TubeUREnd at scale 3, with the z angle of 108.93 doing most of the turning.
            UpdateDisplayRule(itemDisplayRuleGroups, "ExplodeOnDeath", new ItemDisplayRule
            {
                childName = "TubeUREnd",
                localPos = new(13.12686f, -0.65261f, -0.5745f),
                localAngles = new(333.9055f, 0.10516f, 108.9282f),
                localScale = new(3, 3, 3)
            });

            // Same placement as ExplodeOnDeath.
            UpdateDisplayRule(itemDisplayRuleGroups, "ExplodeOnDeathVoid", new ItemDisplayRule
            {
                childName = "TubeUREnd",
                localPos = new(13.12686f, -0.65261f, -0.5745f),
                localAngles = new(333.9055f, 0.10516f, 108.9282f),
                localScale = new(3, 3, 3)
            });

            // Stomach with zero angles, so the follower keeps the bone's orientation and is only
            // shifted and scaled by 10.
            UpdateDisplayRule(itemDisplayRuleGroups, "ExtraLife", new ItemDisplayRule
            {
                childName = "Stomach",
                localPos = new(25.11548f, 0.88174f, -8.97283f),
                localAngles = new(0, 0, 0),
                localScale = new(10, 10, 10)
            });

            // Same values as ExtraLife on a separate group.
            UpdateDisplayRule(itemDisplayRuleGroups, "ExtraLifeVoid", new ItemDisplayRule
            {
                childName = "Stomach",
                localPos = new(25.11548f, 0.88174f, -8.97283f),
                localAngles = new(0, 0, 0),
                localScale = new(10, 10, 10)
            });

            // Chest, scale 5, offset (-22.43, 9.08, -17.81).
            UpdateDisplayRule(itemDisplayRuleGroups, "ShrineChance", new ItemDisplayRule
            {
                childName = "Chest",
                localPos = new(-22.42709f, 9.08246f, -17.81163f),
                localAngles = new(20.7042f, 6.29288f, 88.58525f),
                localScale = new(5, 5, 5)
            });

            // This full placement on Tail6 is not final. The string overload at the end of the
            // region moves rule 0 to UpperArmL and keeps this position (-0.21, 1.929, -0.308),
            // angles (90, 90, 0) and scale 100, which then apply relative to the arm bone.
            UpdateDisplayRule(itemDisplayRuleGroups, "ExtraStatsOnLevelUp", new ItemDisplayRule
            {
                childName = "Tail6",
                localPos = new(-0.21f, 1.929f, -0.308f),
                localAngles = new(90f, 90f, 0f),
                localScale = new(100f, 100f, 100f)
            });

            // The pair fills rules 0 and 1 with the left foot and then the right foot. The angles
            // differ per side rather than using a negative scale to mirror.
            UpdateDisplayRule(itemDisplayRuleGroups, "FallBoots", new ItemDisplayRule
            {
                childName = "FootL",
                localPos = new(1.67897f, 3.36333f, 0.74117f),
                localAngles = new(337.1042f, 284.6711f, 148.7482f),
                localScale = new(20, 20, 20)
            },
            new ItemDisplayRule
            {
                childName = "FootR",
                localPos = new(3.24157f, 4.34371f, -0.9055f),
                localAngles = new(318.6012f, 235.0522f, 207.9457f),
                localScale = new(20, 20, 20)
            });

            // UpperArmL at prefab scale 1.
            UpdateDisplayRule(itemDisplayRuleGroups, "Feather", new ItemDisplayRule
            {
                childName = "UpperArmL",
                localPos = new(-8.55471f, 7.81966f, -4.16919f),
                localAngles = new(328.1871f, 94.51737f, 320.9503f),
                localScale = new(1, 1, 1)
            });

            // LowerArmR, scale 3, with a z angle of 278.67, that is -81.33.
            UpdateDisplayRule(itemDisplayRuleGroups, "FireballsOnHit", new ItemDisplayRule
            {
                childName = "LowerArmR",
                localPos = new(2.86805f, -0.88388f, 9.6233f),
                localAngles = new(13.8674f, 10.05311f, 278.6743f),
                localScale = new(3, 3, 3)
            });

            // Chest at scale 10 with angles (283.17, 279.09, 344.44), all past 180 and so negative
            // turns of -76.83, -80.91 and -15.56.
            UpdateDisplayRule(itemDisplayRuleGroups, "Firework", new ItemDisplayRule
            {
                childName = "Chest",
                localPos = new(-13.6012f, 12.14173f, 6.06436f),
                localAngles = new(283.1686f, 279.0932f, 344.437f),
                localScale = new(10, 10, 10)
            });

            // Head at scale 4, offset about 31 units along negative x.
            UpdateDisplayRule(itemDisplayRuleGroups, "FlatHealth", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(-31.38049f, 4.16133f, 2.88068f),
                localAngles = new(291.6147f, 87.95213f, 267.4805f),
                localScale = new(4, 4, 4)
            });

            // A non-uniform scale of (20, 50, 30) stretches the follower most along its y axis.
            UpdateDisplayRule(itemDisplayRuleGroups, "FragileDamageBonus", new ItemDisplayRule
            {
                childName = "HandL",
                localPos = new(-0.07895f, 0.3508f, -0.43967f),
                localAngles = new(353.1307f, 98.84016f, 314.5807f),
                localScale = new(20, 50, 30)
            });

            // new Vector3(...) and the target-typed new(...) used in earlier calls build the same
            // Vector3, so both spellings in this list mean the same thing.
            UpdateDisplayRule(itemDisplayRuleGroups, "FreeChest", new ItemDisplayRule
            {
                childName = "ThighL",
                localPos = new Vector3(-0.15108f, 2.08204f, -5.47808f),
                localAngles = new Vector3(65.10762f, 233.0269f, 55.81863f),
                localScale = new Vector3(14f, 14f, 14f)
            });

            // Head at scale 35 with x angle 274.69, that is -85.31.
            UpdateDisplayRule(itemDisplayRuleGroups, "GhostOnKill", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(2.43269f, 12.67491f, -0.41257f),
                localAngles = new Vector3(274.6871f, 94.03362f, 175.2558f),
                localScale = new Vector3(35f, 35f, 35f)
            });

            // Head at scale 45, offset about 42.5 units along x.
            UpdateDisplayRule(itemDisplayRuleGroups, "GoldOnHit", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(42.52691f, -21.65006f, -0.23772f),
                localAngles = new Vector3(318.8903f, 89.98165f, 180.3746f),
                localScale = new Vector3(45f, 45f, 45f)
            });

            // UpperArmL at scale 20, about 22 units back along negative z.
            UpdateDisplayRule(itemDisplayRuleGroups, "GoldOnHurt", new ItemDisplayRule
            {
                childName = "UpperArmL",
                localPos = new Vector3(-3.04735f, 2.19506f, -21.95956f),
                localAngles = new Vector3(313.0377f, 255.7633f, 333.0453f),
                localScale = new Vector3(20f, 20f, 20f)
            });

            // UpperArmR at scale 25.
            UpdateDisplayRule(itemDisplayRuleGroups, "HalfAttackSpeedHalfCooldowns", new ItemDisplayRule
            {
                childName = "UpperArmR",
                localPos = new Vector3(-6.10906f, 7.60664f, 8.16748f),
                localAngles = new Vector3(16.19203f, 2.00617f, 339.4534f),
                localScale = new Vector3(25f, 25f, 25f)
            });

            // ShoulderR at scale 30 with z angle 275.74, that is -84.26.
            UpdateDisplayRule(itemDisplayRuleGroups, "HalfSpeedDoubleHealth", new ItemDisplayRule
            {
                childName = "ShoulderR",
                localPos = new Vector3(-5.34068f, 6.33291f, 8.77548f),
                localAngles = new Vector3(22.39164f, 7.8674f, 275.7448f),
                localScale = new Vector3(30f, 30f, 30f)
            });

            // Head at scale 3, at nearly the same offset as GoldOnHit but much smaller.
            UpdateDisplayRule(itemDisplayRuleGroups, "HeadHunter", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(41.25939f, -20.10631f, 0.04684f),
                localAngles = new Vector3(326.2465f, 92.87054f, 0.68998f),
                localScale = new Vector3(3f, 3f, 3f)
            });

            // Chest at scale 10.
            UpdateDisplayRule(itemDisplayRuleGroups, "HealOnCrit", new ItemDisplayRule
            {
                childName = "Chest",
                localPos = new Vector3(2.07257f, 21.49195f, 13.30506f),
                localAngles = new Vector3(323.9934f, 260.0008f, 358.8515f),
                localScale = new Vector3(10, 10, 10)
            });

            // Stomach at scale 2.
            UpdateDisplayRule(itemDisplayRuleGroups, "HealWhileSafe", new ItemDisplayRule
            {
                childName = "Stomach",
                localPos = new Vector3(8.9817f, 3.24628f, 9.583f),
                localAngles = new Vector3(46.10877f, 82.83867f, 20.71454f),
                localScale = new Vector3(2f, 2f, 2f)
            });

            // ThighL at scale 3.
            UpdateDisplayRule(itemDisplayRuleGroups, "HealingPotion", new ItemDisplayRule
            {
                childName = "ThighL",
                localPos = new Vector3(-6.42982f, 1.8705f, -8.77395f),
                localAngles = new Vector3(0.34708f, 57.86283f, 24.05254f),
                localScale = new Vector3(3f, 3f, 3f)
            });

            // FootR at scale 3, offset about 18 units along negative x.
            UpdateDisplayRule(itemDisplayRuleGroups, "Hoof", new ItemDisplayRule
            {
                childName = "FootR",
                localPos = new Vector3(-18.27706f, 2.4768f, 4.2598f),
                localAngles = new Vector3(14.21549f, 86.85053f, 165.6756f),
                localScale = new Vector3(3f, 3f, 3f)
            });

            // ThighL at scale 20, offset about 45 units along negative x.
            UpdateDisplayRule(itemDisplayRuleGroups, "IgniteOnKill", new ItemDisplayRule
            {
                childName = "ThighL",
                localPos = new Vector3(-45.34188f, 3.03658f, -8.60385f),
                localAngles = new Vector3(354.8514f, 89.18215f, 23.97334f),
                localScale = new Vector3(20f, 20f, 20f)
            });

            // Tail4 at scale 60, one of the larger factors in the list.
            UpdateDisplayRule(itemDisplayRuleGroups, "ImmuneToDebuff", new ItemDisplayRule
            {
                childName = "Tail4",
                localPos = new Vector3(7.77929f, 5.77956f, 1.6555f),
                localAngles = new Vector3(290.8995f, 119.8996f, 335.6418f),
                localScale = new Vector3(60f, 60f, 60f)
            });

            // UpperArmL at scale 6.
            UpdateDisplayRule(itemDisplayRuleGroups, "IncreaseDamageOnMultiKill", new ItemDisplayRule
            {
                childName = "UpperArmL",
                localPos = new Vector3(-31.15406f, 3.99959f, -2.37904f),
                localAngles = new Vector3(349.4969f, 97.35591f, 163.3581f),
                localScale = new Vector3(6f, 6f, 6f)
            });

            // Two Head rules at scale 16 whose z offsets have opposite signs (-7.27 and 6.70),
            // placing them on either side of the bone.
            UpdateDisplayRule(itemDisplayRuleGroups, "IncreaseHealing", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(-1.0681f, 10.07734f, -7.27438f),
                localAngles = new Vector3(352.1372f, 190.8756f, 36.92297f),
                localScale = new Vector3(16f, 16f, 16f)
            },
            new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(-1.16145f, 11.01452f, 6.69639f),
                localAngles = new Vector3(335.1295f, 324.6985f, 292.8263f),
                localScale = new Vector3(16f, 16f, 16f)
            });

            // Four calls for this key use indices 0 to 3. Each call stands alone, so if the group
            // holds fewer rules, the calls past its end throw inside UpdateDisplayRule and are
            // dropped, while the earlier ones stay applied.
            UpdateDisplayRule(itemDisplayRuleGroups, "IncreasePrimaryDamage", new ItemDisplayRule
            {
                childName = "TubeDREnd",
                localPos = new Vector3(6.27306f, -2.98127f, -4.63318f),
                localAngles = new Vector3(299.0197f, 197.5089f, 267.953f),
                localScale = new Vector3(20f, 20f, 20f)
            });

            // Index 1 on Head at scale 1, against 20 to 30 on the other three rules of this group.
            UpdateDisplayRule(itemDisplayRuleGroups, "IncreasePrimaryDamage", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(29.79344f, -10.52033f, 8.79571f),
                localAngles = new Vector3(312.8503f, 82.28745f, 180.8328f),
                localScale = new Vector3(1f, 1f, 1f)
            }, 1);

            // Index 2 on ThighR at scale 25.
            UpdateDisplayRule(itemDisplayRuleGroups, "IncreasePrimaryDamage", new ItemDisplayRule
            {
                childName = "ThighR",
                localPos = new Vector3(-1.31974f, -3.00531f, 5.83413f),
                localAngles = new Vector3(3.21267f, 2.30061f, 4.83341f),
                localScale = new Vector3(25f, 25f, 25f)
            }, 2);

            // Index 3 on ThighL at scale 30.
            UpdateDisplayRule(itemDisplayRuleGroups, "IncreasePrimaryDamage", new ItemDisplayRule
            {
                childName = "ThighL",
                localPos = new Vector3(-13.57777f, 12.41608f, -2.41863f),
                localAngles = new Vector3(341.9489f, 352.0182f, 269.2663f),
                localScale = new Vector3(30f, 30f, 30f)
            }, 3);

            // Same values, field for field, as rule 3 of IncreasePrimaryDamage, written into rule
            // 0 of a different group.
            UpdateDisplayRule(itemDisplayRuleGroups, "ItemDropChanceOnKill", new ItemDisplayRule
            {
                childName = "ThighL",
                localPos = new Vector3(-13.57777f, 12.41608f, -2.41863f),
                localAngles = new Vector3(341.9489f, 352.0182f, 269.2663f),
                localScale = new Vector3(30f, 30f, 30f)
            });

            // ShoulderL at scale 18.
            UpdateDisplayRule(itemDisplayRuleGroups, "JumpBoost", new ItemDisplayRule
            {
                childName = "ShoulderL",
                localPos = new Vector3(-0.3975f, 9.39148f, -7.58977f),
                localAngles = new Vector3(2.73455f, 307.2352f, 344.7824f),
                localScale = new Vector3(18f, 18f, 18f)
            });

            // Head at scale 7, with a y angle of 188.96 equal to -171.04.
            UpdateDisplayRule(itemDisplayRuleGroups, "KillEliteFrenzy", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(44.99615f, -23.78202f, -0.3777f),
                localAngles = new Vector3(4.03786f, 188.9622f, 140.0147f),
                localScale = new Vector3(7f, 7f, 7f)
            });

            // KnockBackHitEnemies is the third name the first pass imports past the bone filter;
            // this rule sets it on Head at scale 40.
            UpdateDisplayRule(itemDisplayRuleGroups, "KnockBackHitEnemies", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(8.82094f, 13.89171f, -0.11177f),
                localAngles = new Vector3(61.21189f, 269.3509f, 359.2603f),
                localScale = new Vector3(40f, 40f, 40f)
            });

            // UpperArmR at scale 3.
            UpdateDisplayRule(itemDisplayRuleGroups, "Knurl", new ItemDisplayRule
            {
                childName = "UpperArmR",
                localPos = new Vector3(1.66421f, -0.67324f, 12.9431f),
                localAngles = new Vector3(16.77184f, 69.16315f, 234.532f),
                localScale = new Vector3(3f, 3f, 3f)
            });

            // UpperArmR at scale 10.
            UpdateDisplayRule(itemDisplayRuleGroups, "LaserTurbine", new ItemDisplayRule
            {
                childName = "UpperArmR",
                localPos = new Vector3(-18.33954f, 5.11244f, 5.51308f),
                localAngles = new Vector3(307.8235f, 348.7165f, 240.101f),
                localScale = new Vector3(10f, 10f, 10f)
            });

            // HandR at scale 25.
            UpdateDisplayRule(itemDisplayRuleGroups, "LightningStrikeOnHit", new ItemDisplayRule
            {
                childName = "HandR",
                localPos = new Vector3(-6.59576f, 0.36187f, 2.36667f),
                localAngles = new Vector3(301.2269f, 9.48411f, 274.6119f),
                localScale = new Vector3(25f, 25f, 25f)
            });

            // ShoulderL at scale 10.
            UpdateDisplayRule(itemDisplayRuleGroups, "LunarDagger", new ItemDisplayRule
            {
                childName = "ShoulderL",
                localPos = new Vector3(5.20528f, 12.14361f, -9.40504f),
                localAngles = new Vector3(326.7808f, 297.5539f, 263.0221f),
                localScale = new Vector3(10f, 10f, 10f)
            });

            // Head at scale 9.
            UpdateDisplayRule(itemDisplayRuleGroups, "LunarSkillReplacements", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(-30.28547f, 8.54999f, -0.05468f),
                localAngles = new Vector3(323.5509f, 155.7884f, 122.8842f),
                localScale = new Vector3(9f, 9f, 9f)
            });

            // ShoulderL at scale 15.
            UpdateDisplayRule(itemDisplayRuleGroups, "BirdClaw", new ItemDisplayRule
            {
                childName = "ShoulderL",
                localPos = new Vector3(-3.4977f, 4.17716f, -8.83265f),
                localAngles = new Vector3(4.07701f, 45.75475f, 212.2038f),
                localScale = new Vector3(15f, 15f, 15f)
            });

            // Scale 120 is the largest factor in this list, on Tail6.
            UpdateDisplayRule(itemDisplayRuleGroups, "LunarTrinket", new ItemDisplayRule
            {
                childName = "Tail6",
                localPos = new Vector3(-12.56653f, 1.50521f, 2.06962f),
                localAngles = new Vector3(30.78109f, 308.4487f, 180.8373f),
                localScale = new Vector3(120f, 120f, 120f)
            });

            // FootL at scale 18.
            UpdateDisplayRule(itemDisplayRuleGroups, "BirdFoot", new ItemDisplayRule
            {
                childName = "FootL",
                localPos = new Vector3(2.83081f, -8.17624f, -0.75377f),
                localAngles = new Vector3(354.8893f, 185.8629f, 97.20441f),
                localScale = new Vector3(18f, 18f, 18f)
            });

            // Stomach at scale 16.
            UpdateDisplayRule(itemDisplayRuleGroups, "Medkit", new ItemDisplayRule
            {
                childName = "Stomach",
                localPos = new Vector3(11.32536f, -13.56084f, 12.01557f),
                localAngles = new Vector3(335.0371f, 275.713f, 57.70922f),
                localScale = new Vector3(16f, 16f, 16f)
            });

            // Chest at scale 10, about 38 units up the bone's y axis.
            UpdateDisplayRule(itemDisplayRuleGroups, "MeteorAttackOnHighDamage", new ItemDisplayRule
            {
                childName = "Chest",
                localPos = new Vector3(-10.83333f, 37.84297f, 0.18571f),
                localAngles = new Vector3(359.3553f, 172.7884f, 5.91316f),
                localScale = new Vector3(10, 10, 10)
            });

            // ShoulderR at scale 4.
            UpdateDisplayRule(itemDisplayRuleGroups, "Missile", new ItemDisplayRule
            {
                childName = "ShoulderR",
                localPos = new Vector3(13.2537f, 18.18483f, 24.7331f),
                localAngles = new Vector3(303.6941f, 188.562f, 16.9035f),
                localScale = new Vector3(4f, 4f, 4f)
            });

            // Same placement as Missile.
            UpdateDisplayRule(itemDisplayRuleGroups, "MissileVoid", new ItemDisplayRule
            {
                childName = "ShoulderR",
                localPos = new Vector3(13.2537f, 18.18483f, 24.7331f),
                localAngles = new Vector3(303.6941f, 188.562f, 16.9035f),
                localScale = new Vector3(4f, 4f, 4f)
            });

            // ThighL at scale 3.
            UpdateDisplayRule(itemDisplayRuleGroups, "MonstersOnShrineUse", new ItemDisplayRule
            {
                childName = "ThighL",
                localPos = new Vector3(-8.32498f, 7.73632f, -4.06162f),
                localAngles = new Vector3(24.61048f, 236.8276f, 306.0443f),
                localScale = new Vector3(3f, 3f, 3f)
            });

            // UpperArmR at scale 3.
            UpdateDisplayRule(itemDisplayRuleGroups, "MoreMissile", new ItemDisplayRule
            {
                childName = "UpperArmR",
                localPos = new Vector3(-31.32391f, 5.11199f, 4.73091f),
                localAngles = new Vector3(63.27173f, 3.98031f, 97.51575f),
                localScale = new Vector3(3f, 3f, 3f)
            });

            // TopSpine at scale 4.
            UpdateDisplayRule(itemDisplayRuleGroups, "MoveSpeedOnKill", new ItemDisplayRule
            {
                childName = "TopSpine",
                localPos = new Vector3(-11.8751f, 16.1493f, -8.72553f),
                localAngles = new Vector3(14.82541f, 294.8039f, 15.72707f),
                localScale = new Vector3(4f, 4f, 4f)
            });

            // UpperArmL at scale 2.
            UpdateDisplayRule(itemDisplayRuleGroups, "Mushroom", new ItemDisplayRule
            {
                childName = "UpperArmL",
                localPos = new Vector3(-7.59489f, 4.78797f, -10.78692f),
                localAngles = new Vector3(340.6521f, 76.92237f, 165.5743f),
                localScale = new Vector3(2f, 2f, 2f)
            });

            // Same placement as Mushroom.
            UpdateDisplayRule(itemDisplayRuleGroups, "MushroomVoid", new ItemDisplayRule
            {
                childName = "UpperArmL",
                localPos = new Vector3(-7.59489f, 4.78797f, -10.78692f),
                localAngles = new Vector3(340.6521f, 76.92237f, 165.5743f),
                localScale = new Vector3(2f, 2f, 2f)
            });

            // HandL at scale 4.
            UpdateDisplayRule(itemDisplayRuleGroups, "NearbyDamageBonus", new ItemDisplayRule
            {
                childName = "HandL",
                localPos = new Vector3(-9.16663f, 0.1748f, -2.57963f),
                localAngles = new Vector3(354.006f, 25.52922f, 12.64355f),
                localScale = new Vector3(4f, 4f, 4f)
            });

            // The second rule's negative x scale mirrors the follower across its local x axis, so
            // one prefab can show on both sides of Head. Its z position also has the opposite sign
            // to rule 0's (7.72 against -8.39).
            UpdateDisplayRule(itemDisplayRuleGroups, "NovaOnHeal", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(5.90575f, 9.37618f, -8.38669f),
                localAngles = new Vector3(319.3416f, 105.3108f, 16.32708f),
                localScale = new Vector3(20, 20, 20)
            },
            new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(4.56726f, 9.21623f, 7.72482f),
                localAngles = new Vector3(288.8778f, 38.53392f, 29.34768f),
                localScale = new Vector3(-20, 20, 20)
            });

            // Head at scale 2.
            UpdateDisplayRule(itemDisplayRuleGroups, "NovaOnLowHealth", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(30.52076f, -17.78557f, -9.4115f),
                localAngles = new Vector3(323.3623f, 42.02008f, 346.2192f),
                localScale = new Vector3(2f, 2f, 2f)
            });

            // LeftClaw at a uniform scale of about 8.38.
            UpdateDisplayRule(itemDisplayRuleGroups, "OnLevelUpFreeUnlock", new ItemDisplayRule
            {
                childName = "LeftClaw",
                localPos = new Vector3(-5.76976f, 2.20376f, -0.58738f),
                localAngles = new Vector3(287.3743f, 162.7159f, 112.2697f),
                localScale = new Vector3(8.38318f, 8.38318f, 8.38318f)
            });

            // ShoulderR at scale 8.
            UpdateDisplayRule(itemDisplayRuleGroups, "OutOfCombatArmor", new ItemDisplayRule
            {
                childName = "ShoulderR",
                localPos = new Vector3(2.5655f, -1.77135f, 13.10454f),
                localAngles = new Vector3(45.33605f, 5.90743f, 320.7762f),
                localScale = new Vector3(8, 8, 8)
            });

            // TopSpine at scale 3.
            UpdateDisplayRule(itemDisplayRuleGroups, "ParentEgg", new ItemDisplayRule
            {
                childName = "TopSpine",
                localPos = new Vector3(12.66171f, 8.67037f, 15.83212f),
                localAngles = new Vector3(77.9751f, 277.9776f, 355.8066f),
                localScale = new Vector3(3, 3, 3)
            });

            // Angles (270, 0.00001, 0) are in effect a -90 degree turn about x; the tiny y value
            // has no visible effect at this size.
            UpdateDisplayRule(itemDisplayRuleGroups, "Pearl", new ItemDisplayRule
            {
                childName = "UpperArmL",
                localPos = new Vector3(-35.73083f, 3.7959f, -11.25992f),
                localAngles = new Vector3(270, 0.00001f, 0),
                localScale = new Vector3(3, 3, 3)
            });

            // Tail1 at scale 20.
            UpdateDisplayRule(itemDisplayRuleGroups, "PermanentDebuffOnHit", new ItemDisplayRule
            {
                childName = "Tail1",
                localPos = new(3.92418f, 11.22585f, 3.70577f),
                localAngles = new(26.4749f, 123.1057f, 3.74398f),
                localScale = new(20f, 20f, 20f)
            });

            // Tail1 at scale 8.
            UpdateDisplayRule(itemDisplayRuleGroups, "PersonalShield", new ItemDisplayRule
            {
                childName = "Tail1",
                localPos = new(0.34976f, 11.55026f, -4.98604f),
                localAngles = new(0.61076f, 263.3014f, 196.8618f),
                localScale = new(8, 8, 8)
            });

            // Tail4 at scale 8; 8f and 8 give the same float.
            UpdateDisplayRule(itemDisplayRuleGroups, "Phasing", new ItemDisplayRule
            {
                childName = "Tail4",
                localPos = new(0.19788f, 12.06383f, -1.60778f),
                localAngles = new(301.5621f, 321.3098f, 216.7628f),
                localScale = new(8f, 8, 8)
            });

            // ThighR at scale 3.
            UpdateDisplayRule(itemDisplayRuleGroups, "Plant", new ItemDisplayRule
            {
                childName = "ThighR",
                localPos = new(-7.27021f, 6.86459f, 4.88971f),
                localAngles = new(307.3139f, 357.7612f, 208.0474f),
                localScale = new(3, 3, 3)
            });

            // RightClaw at scale 8.
            UpdateDisplayRule(itemDisplayRuleGroups, "PrimarySkillShuriken", new ItemDisplayRule
            {
                childName = "RightClaw",
                localPos = new(-5.2985f, 2.62827f, 0.92484f),
                localAngles = new(302.9149f, 341.2092f, 48.27759f),
                localScale = new(8f, 8, 8)
            });

            // Head at scale 4.
            UpdateDisplayRule(itemDisplayRuleGroups, "RandomDamageZone", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(39.03839f, 1.506f, -0.32039f),
                localAngles = new(34.03368f, 268.1164f, 359.3232f),
                localScale = new(4, 4, 4)
            });

            // ThighL at scale 8.
            UpdateDisplayRule(itemDisplayRuleGroups, "RandomEquipmentTrigger", new ItemDisplayRule
            {
                childName = "ThighL",
                localPos = new(-36.95547f, 7.27518f, -5.25328f),
                localAngles = new(41.99834f, 9.60645f, 301.8848f),
                localScale = new(8, 8, 8)
            });

            // Chest at scale 6.
            UpdateDisplayRule(itemDisplayRuleGroups, "RegeneratingScrap", new ItemDisplayRule
            {
                childName = "Chest",
                localPos = new(13.98553f, 19.14992f, -12.96069f),
                localAngles = new(5.10274f, 27.7529f, 84.53201f),
                localScale = new(6, 6, 6)
            });

            // Hip at scale 7.
            UpdateDisplayRule(itemDisplayRuleGroups, "RepeatHeal", new ItemDisplayRule
            {
                childName = "Hip",
                localPos = new(-2.63292f, 7.11283f, 7.16173f),
                localAngles = new(57.61402f, 285.8971f, 289.8132f),
                localScale = new(7, 7, 7)
            });

            // ThighR at scale 3.
            UpdateDisplayRule(itemDisplayRuleGroups, "SecondarySkillMagazine", new ItemDisplayRule
            {
                childName = "ThighR",
                localPos = new(-8.73413f, -1.29415f, 8.16513f),
                localAngles = new(4.86664f, 267.2021f, 11.75373f),
                localScale = new(3, 3, 3)
            });

            // Hip at scale 2.
            UpdateDisplayRule(itemDisplayRuleGroups, "Seed", new ItemDisplayRule
            {
                childName = "Hip",
                localPos = new(-2.86124f, 9.62658f, -3.46891f),
                localAngles = new(352.7118f, 141.8108f, 112.9735f),
                localScale = new(2, 2, 2)
            });

            // The second rule's negative z scale (-6) mirrors it across its local z axis, pairing
            // it with rule 0 on the other side of Head.
            UpdateDisplayRule(itemDisplayRuleGroups, "ShieldOnly", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(11.34365f, 11.49468f, -7.76608f),
                localAngles = new(335.8517f, 315.5507f, 51.58074f),
                localScale = new(6, 6, 6)
            },
            new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(11.40002f, 11.94025f, 7.04725f),
                localAngles = new(4.07694f, 289.2943f, 333.992f),
                localScale = new(6, 6, -6)
            });

            // Head at scale 4 with angles (270, 0, 0).
            UpdateDisplayRule(itemDisplayRuleGroups, "ShinyPearl", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(48.9823f, -26.06433f, -9.80885f),
                localAngles = new(270, 0, 0),
                localScale = new(4, 4, 4)
            });

            // ShoulderR at scale 9.
            UpdateDisplayRule(itemDisplayRuleGroups, "ShockNearby", new ItemDisplayRule
            {
                childName = "ShoulderR",
                localPos = new(2.21311f, 17.8306f, 4.87686f),
                localAngles = new(347.2378f, 328.2162f, 4.84682f),
                localScale = new(9, 9, 9)
            });

            // Tail14 at scale 2.
            UpdateDisplayRule(itemDisplayRuleGroups, "SiphonOnLowHealth", new ItemDisplayRule
            {
                childName = "Tail14",
                localPos = new(-1.92063f, 4.34284f, -2.02115f),
                localAngles = new(66.35892f, 355.0735f, 111.2789f),
                localScale = new(2, 2, 2)
            });

            // Tail12 at scale 10.
            UpdateDisplayRule(itemDisplayRuleGroups, "SlowOnHit", new ItemDisplayRule
            {
                childName = "Tail12",
                localPos = new(-0.92f, -3f, -0.08f),
                localAngles = new(331.7954f, 354.9506f, 343.5985f),
                localScale = new(10, 10, 10)
            });

            // Same placement as SlowOnHit.
            UpdateDisplayRule(itemDisplayRuleGroups, "SlowOnHitVoid", new ItemDisplayRule
            {
                childName = "Tail12",
                localPos = new(-0.92f, -3f, -0.08f),
                localAngles = new(331.7954f, 354.9506f, 343.5985f),
                localScale = new(10, 10, 10)
            });

            // Both rules carry a negative x scale of -30, so both are mirrored across x. The two z
            // positions have opposite signs (-7.01 and 6.93).
            UpdateDisplayRule(itemDisplayRuleGroups, "SpeedBoostPickup", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(11.26958f, 9.83824f, -7.00766f),
                localAngles = new(325.1587f, 35.51803f, 349.9807f),
                localScale = new(-30, 30, 30)
            },
            new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(11.75937f, 9.06015f, 6.92886f),
                localAngles = new(327.7813f, 167.1898f, 329.3866f),
                localScale = new(-30, 30, 30)
            });

            // LowerArmL at scale 8.
            UpdateDisplayRule(itemDisplayRuleGroups, "SprintArmor", new ItemDisplayRule
            {
                childName = "LowerArmL",
                localPos = new(-31.43335f, 3.47955f, -0.41711f),
                localAngles = new(292.5932f, 1.34673f, 258.3394f),
                localScale = new(8, 8, 8)
            });

            // Head at scale 10.
            UpdateDisplayRule(itemDisplayRuleGroups, "SprintBonus", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(-26.2462f, 5.72606f, -8.02526f),
                localAngles = new(6.99752f, 284.935f, 53.87655f),
                localScale = new(10, 10, 10)
            });

            // Stomach at scale 10.
            UpdateDisplayRule(itemDisplayRuleGroups, "SprintOutOfCombat", new ItemDisplayRule
            {
                childName = "Stomach",
                localPos = new(12.6278f, 7.03676f, -5.77893f),
                localAngles = new(28.9111f, 105.3092f, 251.8351f),
                localScale = new(10, 10, 10)
            });

            // UpperArmL at scale 9.
            UpdateDisplayRule(itemDisplayRuleGroups, "SprintWisp", new ItemDisplayRule
            {
                childName = "UpperArmL",
                localPos = new(-8.52745f, 7.62694f, 0.32331f),
                localAngles = new(308.2203f, 346.1165f, 290.5294f),
                localScale = new(9f, 9, 9)
            });

            // Tail2 at scale 3.
            UpdateDisplayRule(itemDisplayRuleGroups, "Squid", new ItemDisplayRule
            {
                childName = "Tail2",
                localPos = new(-0.8528f, 12.32182f, 3.6517f),
                localAngles = new(355.052f, 177.6078f, 23.07734f),
                localScale = new(3, 3, 3)
            });

            // ThighL at scale 8, with a z offset of about 46.
            UpdateDisplayRule(itemDisplayRuleGroups, "StickyBomb", new ItemDisplayRule
            {
                childName = "ThighL",
                localPos = new(1.42386f, -16.67307f, 46.24408f),
                localAngles = new(7.85938f, 180.7973f, 7.59149f),
                localScale = new(8f, 8, 8)
            });

            // Tail8 at scale 6.
            UpdateDisplayRule(itemDisplayRuleGroups, "StrengthenBurn", new ItemDisplayRule
            {
                childName = "Tail8",
                localPos = new(-0.01064f, 7.12874f, -5.41069f),
                localAngles = new(349.5092f, 6.78331f, 99.85616f),
                localScale = new(6f, 6, 6)
            });

            // LowerArmR at scale 8.
            UpdateDisplayRule(itemDisplayRuleGroups, "StunAndPierce", new ItemDisplayRule
            {
                childName = "LowerArmR",
                localPos = new(-12.32293f, 4.73531f, 2.14194f),
                localAngles = new(352.9337f, 17.34752f, 0.54996f),
                localScale = new(8, 8, 8)
            });

            // CalfL at scale 30.
            UpdateDisplayRule(itemDisplayRuleGroups, "StunChanceOnHit", new ItemDisplayRule
            {
                childName = "CalfL",
                localPos = new(-17.32877f, 3.30399f, 7.5276f),
                localAngles = new(351.3658f, 84.78656f, 74.54413f),
                localScale = new(30, 30, 30)
            });

            // ThighR at scale 5.
            UpdateDisplayRule(itemDisplayRuleGroups, "Syringe", new ItemDisplayRule
            {
                childName = "ThighR",
                localPos = new(6.9176f, -0.61291f, 5.05786f),
                localAngles = new(52.51156f, 96.21684f, 82.81199f),
                localScale = new(5, 5, 5)
            });

            // TubeULEnd at scale 12.
            UpdateDisplayRule(itemDisplayRuleGroups, "TPHealingNova", new ItemDisplayRule
            {
                childName = "TubeULEnd",
                localPos = new(-16.22888f, -13.45099f, -5.2098f),
                localAngles = new(328.2616f, 176.6127f, 218.0036f),
                localScale = new(12, 12, 12)
            });

            // LowerArmR at scale 25.
            UpdateDisplayRule(itemDisplayRuleGroups, "TeleportOnLowHealth", new ItemDisplayRule
            {
                childName = "LowerArmR",
                localPos = new(-23.6084f, 4.23466f, 1.58062f),
                localAngles = new(280.3316f, 273.0004f, 329.3958f),
                localScale = new(25, 25, 25)
            });

            // TubeULEnd at scale 9.
            UpdateDisplayRule(itemDisplayRuleGroups, "TitanGoldDuringTP", new ItemDisplayRule
            {
                childName = "TubeULEnd",
                localPos = new(-7.25319f, -9.53011f, 0.39116f),
                localAngles = new(42.50962f, 320.006f, 338.3466f),
                localScale = new(9, 9, 9)
            });

            // Chest at scale 24.
            UpdateDisplayRule(itemDisplayRuleGroups, "TreasureCache", new ItemDisplayRule
            {
                childName = "Chest",
                localPos = new(-13.36634f, 22.79134f, 2.89574f),
                localAngles = new(17.47343f, 90.01401f, 260.7763f),
                localScale = new(24f, 24f, 24f)
            });

            // Same placement as TreasureCache.
            UpdateDisplayRule(itemDisplayRuleGroups, "TreasureCacheVoid", new ItemDisplayRule
            {
                childName = "Chest",
                localPos = new(-13.36634f, 22.79134f, 2.89574f),
                localAngles = new(17.47343f, 90.01401f, 260.7763f),
                localScale = new(24f, 24f, 24f)
            });

            // Indices 0, 1 and 2 of one group on TubeULEnd at scale 45. As with
            // IncreasePrimaryDamage, a group with fewer rules silently keeps only the calls that
            // fit.
            UpdateDisplayRule(itemDisplayRuleGroups, "Tooth", new ItemDisplayRule
            {
                childName = "TubeULEnd",
                localPos = new(-8.38023f, 1.89049f, 0.75191f),
                localAngles = new(278.968f, 327.4248f, 313.4191f),
                localScale = new(45, 45, 45)
            });

            // Index 1, with a z offset of -2.32 against 0.75 for rule 0.
            UpdateDisplayRule(itemDisplayRuleGroups, "Tooth", new ItemDisplayRule
            {
                childName = "TubeULEnd",
                localPos = new(-9.04696f, 1.47087f, -2.31612f),
                localAngles = new(53.47551f, 35.78521f, 279.7662f),
                localScale = new(45, 45, 45)
            }, 1);

            // Index 2, with a z offset of 3.76.
            UpdateDisplayRule(itemDisplayRuleGroups, "Tooth", new ItemDisplayRule
            {
                childName = "TubeULEnd",
                localPos = new(-8.355f, 0.0293f, 3.75803f),
                localAngles = new(76.67743f, 98.39478f, 111.2386f),
                localScale = new(45, 45, 45)
            }, 2);

            // TailEnd at scale 50.
            UpdateDisplayRule(itemDisplayRuleGroups, "TriggerEnemyDebuffs", new ItemDisplayRule
            {
                childName = "TailEnd",
                localPos = new(-0.65022f, 0.13617f, 0.51798f),
                localAngles = new(359.0836f, 4.32262f, 186.4005f),
                localScale = new(50, 50, 50)
            });

            // FootR for rule 0 and FootL for rule 1, both at scale 15; the two sides are set by
            // separate angles.
            UpdateDisplayRule(itemDisplayRuleGroups, "UtilitySkillMagazine", new ItemDisplayRule
            {
                childName = "FootR",
                localPos = new(5.59975f, -2.60594f, -0.27833f),
                localAngles = new(14.04734f, 172.7691f, 279.3519f),
                localScale = new(15, 15, 15)
            },
            new ItemDisplayRule
            {
                childName = "FootL",
                localPos = new(4.78879f, -3.31441f, -0.72421f),
                localAngles = new(347.6196f, 188.1147f, 270.4512f),
                localScale = new(15, 15, 15)
            });

            // Tail22 at scale 7.
            UpdateDisplayRule(itemDisplayRuleGroups, "VoidMegaCrabItem", new ItemDisplayRule
            {
                childName = "Tail22",
                localPos = new(0.79568f, 3.01993f, 0.52937f),
                localAngles = new(300.3471f, 301.3911f, 330.7696f),
                localScale = new(7, 7, 7)
            });

            // UpperArmL at scale 25.
            UpdateDisplayRule(itemDisplayRuleGroups, "WarCryOnMultiKill", new ItemDisplayRule
            {
                childName = "UpperArmL",
                localPos = new(-12.01787f, 6.0361f, -7.84568f),
                localAngles = new(335.6688f, 126.35f, 316.221f),
                localScale = new(25, 25, 25)
            });

            // Chest at scale 6.
            UpdateDisplayRule(itemDisplayRuleGroups, "WardOnLevel", new ItemDisplayRule
            {
                childName = "Chest",
                localPos = new(-11.1274f, -15.9089f, 8.07733f),
                localAngles = new(330.2009f, 242.9737f, 306.1685f),
                localScale = new(6f, 6f, 6f)
            });

            // Same values as the call just above; 6f and 6 are the same float, so rule 0 ends
            // identical either way.
            UpdateDisplayRule(itemDisplayRuleGroups, "WardOnLevel", new ItemDisplayRule
            {
                childName = "Chest",
                localPos = new(-11.1274f, -15.9089f, 8.07733f),
                localAngles = new(330.2009f, 242.9737f, 306.1685f),
                localScale = new(6, 6, 6)
            });

            // ShoulderL at scale 5.
            UpdateDisplayRule(itemDisplayRuleGroups, "BFG", new ItemDisplayRule
            {
                childName = "ShoulderL",
                localPos = new(1.51714f, 17.14262f, -6.63676f),
                localAngles = new(58.5563f, 338.514f, 213.8855f),
                localScale = new(5, 5, 5)
            });

            // Both rules get identical placements, so rules 0 and 1 sit at the same spot on Head.
            // Each still keeps its own follower prefab, limb mask and rule type from the rule it
            // replaces.
            UpdateDisplayRule(itemDisplayRuleGroups, "BossHunter", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(41.10494f, -1.61899f, 5.91217f),
                localAngles = new(10.18275f, 288.252f, 301.4756f),
                localScale = new(30, 30, 30)
            },
            new ItemDisplayRule
            {
                childName = "Head",
                localPos = new(41.10494f, -1.61899f, 5.91217f),
                localAngles = new(10.18275f, 288.252f, 301.4756f),
                localScale = new(30, 30, 30)
            });

            // ThighL at scale 2.
            UpdateDisplayRule(itemDisplayRuleGroups, "BurnNearby", new ItemDisplayRule
            {
                childName = "ThighL",
                localPos = new Vector3(2.6648f, -0.78714f, -9.06655f),
                localAngles = new Vector3(348.53f, 297.2472f, 286.996f),
                localScale = new Vector3(2f, 2f, 2f)
            });

            // TubeUREnd at scale 4.
            UpdateDisplayRule(itemDisplayRuleGroups, "Cleanse", new ItemDisplayRule
            {
                childName = "TubeUREnd",
                localPos = new Vector3(-0.11104f, 4.00524f, 0.11664f),
                localAngles = new Vector3(7.95936f, 178.8841f, 357.2869f),
                localScale = new Vector3(4f, 4f, 4f)
            });

            // ShoulderL at scale 9.
            UpdateDisplayRule(itemDisplayRuleGroups, "CommandMissile", new ItemDisplayRule
            {
                childName = "ShoulderL",
                localPos = new Vector3(5.20341f, 11.49387f, -11.63316f),
                localAngles = new Vector3(62.06055f, 138.3679f, 0.88188f),
                localScale = new Vector3(9f, 9f, 9f)
            });

            // TailEnd at scale 30.
            UpdateDisplayRule(itemDisplayRuleGroups, "CrippleWard", new ItemDisplayRule
            {
                childName = "TailEnd",
                localPos = new Vector3(-31.28432f, -2.38299f, 6.6306f),
                localAngles = new Vector3(358.345f, 101.5752f, 292.8631f),
                localScale = new Vector3(30f, 30f, 30f)
            });

            // Head at scale 12.
            UpdateDisplayRule(itemDisplayRuleGroups, "CritOnUse", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(-38.04024f, 14.0493f, -0.8141f),
                localAngles = new Vector3(324.1276f, 266.1134f, 1.53784f),
                localScale = new Vector3(12f, 12f, 12f)
            });

            // TailEnd at scale 5.
            UpdateDisplayRule(itemDisplayRuleGroups, "DeathProjectile", new ItemDisplayRule
            {
                childName = "TailEnd",
                localPos = new Vector3(-33.40433f, -0.51535f, 1.48101f),
                localAngles = new Vector3(358.1898f, 98.90365f, 142.2845f),
                localScale = new Vector3(5f, 5f, 5f)
            });

            // Head at scale 20.
            UpdateDisplayRule(itemDisplayRuleGroups, "DroneBackup", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(-15.78325f, 2.1689f, -8.49596f),
                localAngles = new Vector3(20.20596f, 172.7689f, 68.12769f),
                localScale = new Vector3(20f, 20f, 20f)
            });

            // ShoulderL at scale 7 with a single 15 degree turn about x.
            UpdateDisplayRule(itemDisplayRuleGroups, "FireBallDash", new ItemDisplayRule
            {
                childName = "ShoulderL",
                localPos = new Vector3(-10.14448f, 15.78249f, -1.29844f),
                localAngles = new Vector3(15.00002f, 0f, 0f),
                localScale = new Vector3(7f, 7f, 7f)
            });

            // This key and the seven Elite keys after it share one placement on Head at scale 9.
            // Each call edits its own group, so moving them together means changing all eight
            // calls.
            UpdateDisplayRule(itemDisplayRuleGroups, "EliteAurelioniteEquipment", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(45.24252f, -9.45266f, -0.36604f),
                localAngles = new Vector3(42.98903f, 81.71056f, 358.3426f),
                localScale = new Vector3(9f, 9f, 9f)
            });

            UpdateDisplayRule(itemDisplayRuleGroups, "EliteBead", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(45.24252f, -9.45266f, -0.36604f),
                localAngles = new Vector3(42.98903f, 81.71056f, 358.3426f),
                localScale = new Vector3(9f, 9f, 9f)
            });

            UpdateDisplayRule(itemDisplayRuleGroups, "EliteEarth", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(45.24252f, -9.45266f, -0.36604f),
                localAngles = new Vector3(42.98903f, 81.71056f, 358.3426f),
                localScale = new Vector3(9f, 9f, 9f)
            });

            UpdateDisplayRule(itemDisplayRuleGroups, "EliteFire", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(45.24252f, -9.45266f, -0.36604f),
                localAngles = new Vector3(42.98903f, 81.71056f, 358.3426f),
                localScale = new Vector3(9f, 9f, 9f)
            });

            UpdateDisplayRule(itemDisplayRuleGroups, "EliteHaunted", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(45.24252f, -9.45266f, -0.36604f),
                localAngles = new Vector3(42.98903f, 81.71056f, 358.3426f),
                localScale = new Vector3(9f, 9f, 9f)
            });

            UpdateDisplayRule(itemDisplayRuleGroups, "EliteIce", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(45.24252f, -9.45266f, -0.36604f),
                localAngles = new Vector3(42.98903f, 81.71056f, 358.3426f),
                localScale = new Vector3(9f, 9f, 9f)
            });

            UpdateDisplayRule(itemDisplayRuleGroups, "EliteLunar", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(45.24252f, -9.45266f, -0.36604f),
                localAngles = new Vector3(42.98903f, 81.71056f, 358.3426f),
                localScale = new Vector3(9f, 9f, 9f)
            });

            UpdateDisplayRule(itemDisplayRuleGroups, "ElitePoison", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(45.24252f, -9.45266f, -0.36604f),
                localAngles = new Vector3(42.98903f, 81.71056f, 358.3426f),
                localScale = new Vector3(9f, 9f, 9f)
            });

            // TailEnd at scale 12.
            UpdateDisplayRule(itemDisplayRuleGroups, "Fruit", new ItemDisplayRule
            {
                childName = "TailEnd",
                localPos = new Vector3(-4.60386f, 3.55668f, 8.35887f),
                localAngles = new Vector3(334.6624f, 311.8831f, 133.8149f),
                localScale = new Vector3(12f, 12f, 12f)
            });

            // ShoulderL at scale 15.
            UpdateDisplayRule(itemDisplayRuleGroups, "GainArmor", new ItemDisplayRule
            {
                childName = "ShoulderL",
                localPos = new Vector3(4.73043f, 11.84096f, -13.13771f),
                localAngles = new Vector3(284.1099f, 343.4328f, 353.0246f),
                localScale = new Vector3(15f, 15f, 15f)
            });

            // ThighR at scale 8, offset about 51 units along negative x.
            UpdateDisplayRule(itemDisplayRuleGroups, "Gateway", new ItemDisplayRule
            {
                childName = "ThighR",
                localPos = new Vector3(-51.26473f, 0.24361f, 7.06617f),
                localAngles = new Vector3(339.6594f, 154.0254f, 52.64104f),
                localScale = new Vector3(8, 8, 8)
            });

            // ShoulderL at scale 4.
            UpdateDisplayRule(itemDisplayRuleGroups, "GoldGat", new ItemDisplayRule
            {
                childName = "ShoulderL",
                localPos = new Vector3(2.49646f, 21.49342f, -7.70365f),
                localAngles = new Vector3(341.6128f, 34.98138f, 294.3532f),
                localScale = new Vector3(4f, 4f, 4f)
            });

            // UpperArmL at scale 9.
            UpdateDisplayRule(itemDisplayRuleGroups, "GummyClone", new ItemDisplayRule
            {
                childName = "UpperArmL",
                localPos = new Vector3(-4.76125f, 7.86294f, -12.63147f),
                localAngles = new Vector3(354.2663f, 100.7792f, 257.1432f),
                localScale = new Vector3(9f, 9f, 9f)
            });

            // TailEnd at scale 24.
            UpdateDisplayRule(itemDisplayRuleGroups, "HealAndRevive", new ItemDisplayRule
            {
                childName = "TailEnd",
                localPos = new Vector3(-40.99374f, -2.55221f, 0.81857f),
                localAngles = new Vector3(31.00268f, 18.14919f, 102.243f),
                localScale = new Vector3(24f, 24f, 24f)
            });

            // ShoulderL at scale 4.
            UpdateDisplayRule(itemDisplayRuleGroups, "IrradiatingLaser", new ItemDisplayRule
            {
                childName = "ShoulderL",
                localPos = new Vector3(-0.5874f, 18.06303f, -5.12177f),
                localAngles = new Vector3(324.9439f, 296.5525f, 7.93747f),
                localScale = new Vector3(4f, 4f, 4f)
            });

            // TopSpine at scale 9.
            UpdateDisplayRule(itemDisplayRuleGroups, "Jetpack", new ItemDisplayRule
            {
                childName = "TopSpine",
                localPos = new Vector3(-6.89742f, 5.9452f, -0.24916f),
                localAngles = new Vector3(74.87983f, 261.6982f, 353.498f),
                localScale = new Vector3(9f, 9f, 9f)
            });

            // Head at a uniform scale of about 1.29.
            UpdateDisplayRule(itemDisplayRuleGroups, "LifestealOnHit", new ItemDisplayRule
            {
                childName = "Head",
                localPos = new Vector3(25.40312f, -13.49924f, 7.74756f),
                localAngles = new Vector3(327.8225f, 187.2752f, 26.64051f),
                localScale = new Vector3(1.29026f, 1.29026f, 1.29026f)
            });

            // LeftClaw at scale 8.
            UpdateDisplayRule(itemDisplayRuleGroups, "Molotov", new ItemDisplayRule
            {
                childName = "LeftClaw",
                localPos = new Vector3(-4.30307f, 0.98688f, -2.79695f),
                localAngles = new Vector3(351.7747f, 109.3292f, 56.33707f),
                localScale = new Vector3(8f, 8f, 8f)
            });

            // TailEnd at scale 7.
            UpdateDisplayRule(itemDisplayRuleGroups, "QuestVolatileBattery", new ItemDisplayRule
            {
                childName = "TailEnd",
                localPos = new Vector3(-39.76018f, -2.53614f, 0.92568f),
                localAngles = new Vector3(19.7603f, 283.071f, 158.2133f),
                localScale = new Vector3(7f, 7f, 7f)
            });

            // Hip at scale 2.
            UpdateDisplayRule(itemDisplayRuleGroups, "Recycle", new ItemDisplayRule
            {
                childName = "Hip",
                localPos = new Vector3(-5.5334f, 3.34813f, 11.00284f),
                localAngles = new Vector3(66.02f, 302.3715f, 35.78031f),
                localScale = new Vector3(2, 2, 2)
            });

            // ShoulderL at scale 6.
            UpdateDisplayRule(itemDisplayRuleGroups, "Scanner", new ItemDisplayRule
            {
                childName = "ShoulderL",
                localPos = new Vector3(4.37018f, 14.87837f, -10.65013f),
                localAngles = new Vector3(330.6338f, 134.7077f, 176.1313f),
                localScale = new Vector3(6f, 6f, 6f)
            });

            // ThighR at scale 3.
            UpdateDisplayRule(itemDisplayRuleGroups, "TeamWarCry", new ItemDisplayRule
            {
                childName = "ThighR",
                localPos = new Vector3(-45.09461f, 0.0657f, 7.3663f),
                localAngles = new Vector3(349.9454f, 351.7128f, 352.5862f),
                localScale = new Vector3(3, 3, 3)
            });

            // ThighL at scale 6.
            UpdateDisplayRule(itemDisplayRuleGroups, "Tonic", new ItemDisplayRule
            {
                childName = "ThighL",
                localPos = new Vector3(4.7567f, -2.20752f, -5.86134f),
                localAngles = new Vector3(10.06572f, 351.9586f, 327.7813f),
                localScale = new Vector3(6, 6, 6)
            });

            // ThighL at scale 7.
            UpdateDisplayRule(itemDisplayRuleGroups, "VendingMachine", new ItemDisplayRule
            {
                childName = "ThighL",
                localPos = new Vector3(5.31069f, -1.23866f, -4.6925f),
                localAngles = new Vector3(16.41586f, 168.5016f, 24.3146f),
                localScale = new Vector3(7, 7, 7)
            });

            // The string overload changes only rule 0's bone name and keeps everything else.
            // Because it runs after the full placement set earlier for this key, that placement
            // survives and only its parent becomes UpperArmL. Run before that call, its change
            // would be overwritten, since a full rule replaces childName too.
            UpdateDisplayRule(itemDisplayRuleGroups, "ExtraStatsOnLevelUp", "UpperArmL");
            #endregion

            // Writes the merged and edited list back as a new array on the model's rule set.
            // Groups the model already had were edited in place through their shared rules arrays,
            // but imported groups reach the rule set only through this assignment.
            model.itemDisplayRuleSet.keyAssetRuleGroups = itemDisplayRuleGroups.ToArray();
        }

        /// <summary>
        /// The group is matched by keyAsset.name, then by "Display" + key. The follower prefab, its
        /// address, limbMask and ruleType are carried over from the existing rule, so the literal
        /// supplies only bone, position, angles and scale. The rule written is rules[index], the
        /// first unless a later one is named. Any failure, such as no matching key or an index past
        /// the end of the rules array, is swallowed and leaves the group as it was.
        /// </summary>
        private static void UpdateDisplayRule(List<ItemDisplayRuleSet.KeyAssetRuleGroup> ruleGroups, string key, ItemDisplayRule newRule, int index = 0)
        {
            try
            {
                // First throws when no group's key asset has this name, and any exception raised
                // here or below sends control to the retry under the prefixed name.
                DisplayRuleGroup currentDisplay = ruleGroups.First(x => x.keyAsset.name == key).displayRuleGroup;

                // The four carried-over fields come from the rule at the same index, so replacing
                // rule 2 keeps rule 2's prefab, not rule 0's.
                newRule.followerPrefab = currentDisplay.rules[index].followerPrefab;
                newRule.followerPrefabAddress = currentDisplay.rules[index].followerPrefabAddress;
                newRule.limbMask = currentDisplay.rules[index].limbMask;
                newRule.ruleType = currentDisplay.rules[index].ruleType;

                // currentDisplay is a local, but its rules field refers to the same array the
                // list's group holds. Storing into it changes what the list sees.
                currentDisplay.rules[index] = newRule;


            }
            catch (Exception ex)
            {
                try
                {
                    // Retries with the prefix; for example, key "Crowbar" becomes
                    // "DisplayCrowbar". This runs after any failure of the first attempt,
                    // including an index past the end of a group that was found, so the prefixed
                    // lookup is tried even when the plain key matched.
                    DisplayRuleGroup currentDisplay = ruleGroups.First(x => x.keyAsset.name == "Display" + key).displayRuleGroup;

                    newRule.followerPrefab = currentDisplay.rules[index].followerPrefab;
                    newRule.followerPrefabAddress = currentDisplay.rules[index].followerPrefabAddress;
                    newRule.limbMask = currentDisplay.rules[index].limbMask;
                    newRule.ruleType = currentDisplay.rules[index].ruleType;

                    // On success the prefixed group's rule is replaced the same way; failure here
                    // is swallowed by the inner catch, leaving both groups as they were.
                    currentDisplay.rules[index] = newRule;

                }
                catch (Exception e)
                {

                }
            }
        }

        /// <summary>
        /// Two ItemDisplayRule arguments select this overload, with the same lookup and prefixed
        /// retry as the indexed one. Rule 0 is written before rule 1 is read, so for a group with a
        /// single rule, rule 0 stays replaced and the failure on rule 1 is swallowed.
        /// </summary>
        private static void UpdateDisplayRule(List<ItemDisplayRuleSet.KeyAssetRuleGroup> ruleGroups, string key, ItemDisplayRule newRule, ItemDisplayRule newRule2)
        {
            try
            {
                DisplayRuleGroup currentDisplay = ruleGroups.First(x => x.keyAsset.name == key).displayRuleGroup;

                // Rule 0 keeps its own follower prefab, address, limb mask and rule type; only the
                // bone, position, angles and scale come from newRule.
                newRule.followerPrefab = currentDisplay.rules[0].followerPrefab;
                newRule.followerPrefabAddress = currentDisplay.rules[0].followerPrefabAddress;
                newRule.limbMask = currentDisplay.rules[0].limbMask;
                newRule.ruleType = currentDisplay.rules[0].ruleType;

                currentDisplay.rules[0] = newRule;

                // Rule 1 is read only after rule 0 has been stored, and an index error here cannot
                // undo that earlier store.
                newRule2.followerPrefab = currentDisplay.rules[1].followerPrefab;
                newRule2.followerPrefabAddress = currentDisplay.rules[1].followerPrefabAddress;
                newRule2.limbMask = currentDisplay.rules[1].limbMask;
                newRule2.ruleType = currentDisplay.rules[1].ruleType;

                currentDisplay.rules[1] = newRule2;
            }
            catch (Exception ex)
            {
                try
                {
                    // The retry replays both writes on the prefixed group; if the plain key
                    // matched but had a single rule, this looks for a second group under the
                    // prefixed name.
                    DisplayRuleGroup currentDisplay = ruleGroups.First(x => x.keyAsset.name == "Display" + key).displayRuleGroup;

                    newRule.followerPrefab = currentDisplay.rules[0].followerPrefab;
                    newRule.followerPrefabAddress = currentDisplay.rules[0].followerPrefabAddress;
                    newRule.limbMask = currentDisplay.rules[0].limbMask;
                    newRule.ruleType = currentDisplay.rules[0].ruleType;

                    currentDisplay.rules[0] = newRule;

                    // Same carry-over for the second rule of the prefixed group.
                    newRule2.followerPrefab = currentDisplay.rules[1].followerPrefab;
                    newRule2.followerPrefabAddress = currentDisplay.rules[1].followerPrefabAddress;
                    newRule2.limbMask = currentDisplay.rules[1].limbMask;
                    newRule2.ruleType = currentDisplay.rules[1].ruleType;

                    currentDisplay.rules[1] = newRule2;
                }
                catch (Exception e)
                {

                }
            }
        }

        /// <summary>
        /// Re-parents rule 0 of a group by name and keeps its position, angles, scale, follower
        /// prefab and every other field. The prefixed-name retry and the silent failure work as in
        /// the other overloads.
        /// </summary>
        private static void UpdateDisplayRule(List<ItemDisplayRuleSet.KeyAssetRuleGroup> ruleGroups, string key, string newParent)
        {
            try
            {
                DisplayRuleGroup currentDisplay = ruleGroups.First(x => x.keyAsset.name == key).displayRuleGroup;
                // The rule is read into a local, changed and stored back into the same slot, so
                // the array ends up holding the rule with its new bone.
                ItemDisplayRule rule = currentDisplay.rules[0];

                rule.childName = newParent;
                currentDisplay.rules[0] = rule;
            }
            catch (Exception ex)
            {
                try
                {
                    // Prefixed retry, used when the plain name is absent or its group has no
                    // rules.
                    DisplayRuleGroup currentDisplay = ruleGroups.First(x => x.keyAsset.name == "Display" + key).displayRuleGroup;
                    ItemDisplayRule rule = currentDisplay.rules[0];

                    rule.childName = newParent;
                    currentDisplay.rules[0] = rule;
                }
                catch (Exception e)
                {

                }
            }
        }
    }
}
