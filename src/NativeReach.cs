/*
 * Compiles a copy of BuildTool_Click.CheckBuildConditions whose squared build-distance limit can
 * be widened per call. Prepare builds the copy through Compile and PatchDistance, and publishes it
 * only after it rejects an empty tool. Check turns a site into a requested squared radius and runs
 * the copy inside WithRadiusSquared. That method parks the tool and radius in thread-static
 * fields, which RangeForSurvey reads back from within the patched IL.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using MonoMod.Utils;
using Mono.Cecil;
using Mono.Cecil.Cil;
using UnityEngine;

namespace AutoMiner
{
    internal static class NativeReach
    {
        /// <summary>
        /// Null until Prepare succeeds; Available and Check both depend on it, so a failed compile
        /// or probe leaves every Check returning false.
        /// </summary>
        private static Func<BuildTool_Click, bool> surveyCheck;
        /// <summary>
        /// Thread-static, so a radius requested on one thread never widens a check running on
        /// another; there RangeForSurvey sees null and keeps the game's value.
        /// </summary>
        [ThreadStatic] private static BuildTool_Click activeSurvey;
        [ThreadStatic] private static float activeRadiusSquared;

        internal static bool Available => surveyCheck != null;

        internal static void Prepare()
        {
            var source = typeof(BuildTool_Click).GetMethod("CheckBuildConditions", Type.EmptyTypes);
            if (source == null) throw new MissingMethodException("BuildTool_Click", "CheckBuildConditions");
            var check = Compile(source);
            // A copy that accepts a tool with no previews is discarded before it can be published.
            if (check(EmptyTool())) throw new InvalidOperationException("An empty mining survey was accepted.");
            surveyCheck = check;
        }

        private static BuildTool_Click EmptyTool()
        {
            var tool = (BuildTool_Click)FormatterServices.GetUninitializedObject(typeof(BuildTool_Click));
            typeof(BuildTool).GetProperty("buildPreviews").GetSetMethod(true).Invoke(
                tool, new object[] { new List<BuildPreview>() });
            return tool;
        }

        internal static Func<BuildTool_Click, bool> Compile(MethodInfo original)
        {
            using (var definition = new DynamicMethodDefinition(original))
            {
                // The copy must be static with the receiver as its single BuildTool_Click
                // parameter, or it could not be bound to Func<BuildTool_Click, bool>.
                if (!definition.Definition.IsStatic
                    || definition.Definition.Parameters.Count != 1
                    || definition.Definition.Parameters[0].ParameterType.FullName != typeof(BuildTool_Click).FullName)
                {
                    throw new NotSupportedException("Unexpected mining validator signature.");
                }
                definition.Definition.Body.InitLocals = original.GetMethodBody().InitLocals;
                if (!PatchDistance(definition.Definition.Body))
                    throw new NotSupportedException("The game's mining distance expression is not recognized.");
                return (Func<BuildTool_Click, bool>)definition.Generate().CreateDelegate(typeof(Func<BuildTool_Click, bool>));
            }
        }

        /// <summary>
        /// Matches this.player.mecha.buildArea read twice, four instructions apart, followed by mul
        /// and a stloc form. It then inserts ldarg.0 and a call to RangeForSurvey right after the
        /// mul: the stack holds the product and the tool, the call leaves one float, and the stloc
        /// stores that instead. Returns false without editing anything if the pattern is absent or
        /// buildArea is read more than twice.
        /// </summary>
        internal static bool PatchDistance(Mono.Cecil.Cil.MethodBody body)
        {
            var code = body.Instructions;
            bool IsRangeRead(int at) => at >= 3
                && code[at - 3].OpCode == OpCodes.Ldarg_0
                && IsGetter(code[at - 2], typeof(BuildTool), "get_player")
                && IsGetter(code[at - 1], typeof(Player), "get_mecha");

            int first = -1, second = -1;
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].OpCode != OpCodes.Ldfld || !(code[i].Operand is FieldReference field) || field.DeclaringType.FullName != typeof(Mecha).FullName || field.Name != "buildArea" || field.FieldType.MetadataType != MetadataType.Single) continue;
                if (first < 0) first = i;
                else if (second < 0) second = i;
                else return false;
            }
            // The store must be stloc.0 to stloc.3, stloc.s or stloc; && binds tighter than || in
            // the last two lines.
            if (first < 0 || second != first + 4 || !IsRangeRead(first) || !IsRangeRead(second)
                || second + 2 >= code.Count || code[second + 1].OpCode != OpCodes.Mul || code[second + 2].OpCode.Code < Code.Stloc_0
                || code[second + 2].OpCode.Code > Code.Stloc_3 && code[second + 2].OpCode.Code != Code.Stloc_S && code[second + 2].OpCode.Code != Code.Stloc)
                return false;
            var helper = typeof(NativeReach).GetMethod("RangeForSurvey", BindingFlags.NonPublic | BindingFlags.Static);
            var il = body.GetILProcessor();
            var receiver = il.Create(OpCodes.Ldarg_0);
            il.InsertAfter(code[second + 1], receiver);
            il.InsertAfter(receiver, il.Create(OpCodes.Call, body.Method.Module.ImportReference(helper)));
            return true;
        }

        private static bool IsGetter(Instruction instruction, Type owner, string name)
            => (instruction.OpCode == OpCodes.Call || instruction.OpCode == OpCodes.Callvirt)
                && instruction.Operand is MethodReference method && method.DeclaringType.FullName == owner.FullName && method.Name == name;

        internal static bool Check(BuildTool_Click tool, Vector3 site, bool allowRemote)
        {
            var check = surveyCheck;
            if (check == null) return false;
            float requested = 0f;
            if (allowRemote)
            {
                // One unit of slack past the straight-line distance: a site 30 units from the
                // player asks for 31 squared, 961. NaN or infinite squares are refused before
                // validation runs.
                float radius = (site - tool.player.position).magnitude + 1f;
                requested = radius * radius;
                if (float.IsNaN(requested) || float.IsInfinity(requested)) return false;
            }
            return WithRadiusSquared(tool, requested, check);
        }

        /// <summary>
        /// Restores the previous pair in finally, so nested calls unwind correctly and a throwing
        /// check cannot leave a widened radius behind.
        /// </summary>
        internal static T WithRadiusSquared<T>(BuildTool_Click tool, float requested, Func<BuildTool_Click, T> check)
        {
            var previousTool = activeSurvey;
            var previousRadius = activeRadiusSquared;
            activeSurvey = tool;
            activeRadiusSquared = requested;
            try { return check(tool); }
            finally
            {
                activeSurvey = previousTool;
                activeRadiusSquared = previousRadius;
            }
        }

        /// <summary>
        /// Widens only for the exact tool instance being surveyed and only when the request exceeds
        /// the game's square. It never narrows, so a request of 0 returns vanilla unchanged.
        /// </summary>
        internal static float RangeForSurvey(float vanilla, BuildTool_Click tool)
            => activeSurvey != null && tool == activeSurvey && activeRadiusSquared > vanilla ? activeRadiusSquared : vanilla;
    }
}
