/*
 * Holds placement settings and small static rules for whether a site may be queued, whether
 * removals are acceptable and whether a replacement keeps enough. The constructor clamps
 * SmallMinimum to 1–15 and grants distant removal only when replacement is enabled.
 */
using System;

namespace AutoMiner.Planning
{
    internal readonly struct PlacementRules
    {
        internal const int DefaultSmallMinimum=4,MinSmallMinimum=1,MaxSmallMinimum=15;
        internal const bool DefaultAllowOutsideRange=true;
        internal const bool DefaultReplaceExistingMiners=false;
        internal const bool DefaultDenseSmallMiners=false;
        internal const bool DefaultRestoreBuried=true;

        internal int SmallMinimum{get;}
        internal bool AllowOutsideRange{get;}
        internal bool ReplaceExistingMiners{get;}
        internal bool AllowDistantRemoval{get;}
        internal bool DenseSmallMiners{get;}
        internal bool RestoreBuried{get;}

        internal PlacementRules(int smallMinimum,bool allowOutsideRange,bool replaceExistingMiners=false,
            bool allowDistantRemoval=false,bool denseSmallMiners=false,bool restoreBuried=DefaultRestoreBuried)
        {
            SmallMinimum=Math.Clamp(smallMinimum,MinSmallMinimum,MaxSmallMinimum);
            AllowOutsideRange=allowOutsideRange;
            ReplaceExistingMiners=replaceExistingMiners;
            // Distant removal is only granted together with replacement.
            AllowDistantRemoval=replaceExistingMiners&&allowDistantRemoval;
            DenseSmallMiners=denseSmallMiners;
            RestoreBuried=restoreBuried;
        }

        /// <summary>
        /// Sets restoreBuried to false; distant removal is requested but applies only when replace
        /// is true.
        /// </summary>
        internal static PlacementRules ForPlanet(bool replace)=>new PlacementRules(
            DefaultSmallMinimum,DefaultAllowOutsideRange,replace,true,
            DefaultDenseSmallMiners,false);

        /// <summary>
        /// With no roots, only zero removals pass; otherwise replacement must be allowed and
        /// removals must reach the root count.
        /// </summary>
        internal bool AcceptsRemoval(int roots,int removals)
            => roots==0?removals==0:ReplaceExistingMiners&&removals>=roots;

        internal int MinimumFor(bool smallMiner)=>smallMiner?SmallMinimum:1;

        /// <summary>
        /// Dense: twice the targets clamped to 16–40, computed as long so it cannot overflow (5
        /// targets gives 16). Otherwise targets clamped to 1–12.
        /// </summary>
        internal static int SmallLayoutSlots(int targets,bool dense)
            => dense?(int)Math.Clamp(targets*2L,16L,40L):Math.Clamp(targets,1,12);

        internal static bool CanQueue(bool inRange,bool allowOutsideRange,bool originalCheckerReady)
            => originalCheckerReady && (inRange || allowOutsideRange);

        // A replacement must keep every old node; between small miners it may also not lose bindings.
        internal static bool PreservesReplacement(bool smallToSmall,bool retainsEveryOldNode,
            int oldBindings,int newBindings)
            => retainsEveryOldNode && (!smallToSmall || newBindings>=oldBindings);
    }
}
