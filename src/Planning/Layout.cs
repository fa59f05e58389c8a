/*
 * Picks a set of candidate sites, given as choice indices, that covers target ids within a stock
 * limit, using bitmasks over target slots. Select gives each target a slot bit, builds an Option
 * for each qualifying choice and runs a beam search over combinations in rank order. It then
 * completes and compares further candidates: the best beam state, an incumbent layout and
 * conflict-penalised greedy orders, and with highDensity a local search. Every candidate is ranked
 * by Better, and only layouts covering all mandatory targets can be returned. Overlap results are
 * cached lazily in one sbyte matrix shared by Conflict calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace AutoMiner.Planning
{
    internal static class Layout
    {
        /// <summary>
        /// Maximum number of states kept per depth after the first depth.
        /// </summary>
        private const int BeamWidth = 40;

        /// <summary>
        /// Returns original choice indices, or an empty array when stock is not positive, there are
        /// no targets or choices, a mustKeep id is not a target, or no layout covers every
        /// mandatory target. Lower cost is preferred; minimumPerSite below 1 acts as 1.
        /// </summary>
        internal static int[] Select(IReadOnlyList<int[]> choices, IReadOnlyList<int> targets,
            IReadOnlyCollection<int> mustKeep, int stock, int minimumPerSite, Func<int,int,bool> overlap, Func<int,double> cost,
            CancellationToken cancellation = default, IReadOnlyCollection<int> retained = null,
            bool exploreSmall = false, IReadOnlyList<int> incumbent = null, bool highDensity = false)
        {
            cancellation.ThrowIfCancellationRequested();
            if(stock<=0 || targets.Count==0 || choices.Count==0)return Array.Empty<int>();

            Dictionary<int,int> slot=new Dictionary<int,int>(targets.Count);
            // Duplicate target ids keep their first slot, so slots are dense from 0 to
            // slot.Count-1.
            foreach(int id in targets)if(!slot.ContainsKey(id))slot.Add(id,slot.Count);
            // Rounds up to whole 64-bit words: 65 slots need 2 words, and slot 70 lands in word 1,
            // bit 6.
            int words=(slot.Count+63)>>6;
            ulong[] mandatory=new ulong[words];
            foreach(int id in mustKeep)
            {
                int index;
                // A mandatory id that is not a target can never be covered, so no layout can
                // qualify.
                if(!slot.TryGetValue(id,out index))return Array.Empty<int>();
                mandatory[index>>6]|=1UL<<(index&63);
            }
            // Counts distinct mandatory slots, so a repeated mustKeep id counts once.
            int minimum=0; foreach(ulong bits in mandatory)minimum+=Pop(bits);

            List<Option> options=new List<Option>(choices.Count);
            for(int choice=0;choice<choices.Count;choice++)
            {
                ulong[] mask=new ulong[words];
                // Ids that are not targets are ignored, so Nodes counts only target slots.
                foreach(int id in choices[choice])if(slot.TryGetValue(id,out int index))mask[index>>6]|=1UL<<(index&63);
                int nodes=0; foreach(ulong bits in mask)nodes+=Pop(bits);
                if(nodes>=Math.Max(1,minimumPerSite))options.Add(new Option(choice,nodes,cost(choice),mask));
            }
            // Rank order: more nodes first, then lower cost, then lower choice id, which makes
            // ties deterministic. From here on an option index means its position in this sorted
            // list.
            options.Sort((a,b)=>{int v=b.Nodes.CompareTo(a.Nodes);return v!=0?v:a.Cost.CompareTo(b.Cost)==0?a.Id.CompareTo(b.Id):a.Cost.CompareTo(b.Cost);});
            // Overlap cache in the upper triangle: 0 unknown, -1 conflicting, 1 compatible.
            sbyte[,] pairs=new sbyte[options.Count,options.Count];
            ulong[] seed=new ulong[words];
            // Retained targets start as covered, so adding them later raises neither Distinct nor
            // Required.
            if(retained!=null)foreach(int id in retained)if(slot.TryGetValue(id,out int index))seed[index>>6]|=1UL<<(index&63);
            int initialBindings=0,initialRequired=0;
            for(int i=0;i<words;i++)
            {
                initialBindings+=Pop(seed[i]);
                initialRequired+=Pop(seed[i]&mandatory[i]);
            }
            // Root state; its Bindings and Required already include the retained targets.
            State empty=new State(Array.Empty<int>(),seed,0,initialBindings,initialRequired,0);
            List<State> beam=new List<State>{empty};

            State best=null;
            State fallback=null;
            for(int depth=0;depth<Math.Min(stock,options.Count);depth++)
            {
                cancellation.ThrowIfCancellationRequested();
                // The first depth keeps every single option; later depths are bounded by the beam width.
                int limit=depth==0 && stock>1 ? options.Count : BeamWidth;
                List<State> next=new List<State>(limit);
                foreach(State state in beam)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Chosen stays ascending, so each extension uses only later indices and each
                    // combination is built once.
                    int first=state.Chosen.Length==0?0:state.Chosen[state.Chosen.Length-1]+1;
                    for(int index=first;index<options.Count;index++)
                    {
                        Option option=options[index];
                        int bindings=state.Bindings+option.Nodes;
                        int distinct=state.Distinct,required=state.Required;
                        for(int i=0;i<words;i++)
                        {
                            ulong added=option.Mask[i]&~state.Covered[i];
                            distinct+=Pop(added);
                            required+=Pop(added&mandatory[i]);
                        }
                        double preference=state.Preference+option.Cost;
                        // Next is sorted best first, so once it is full a child that does not beat
                        // its last entry is dropped before any overlap call is made.
                        if(next.Count==limit && !Better(required,bindings,distinct,depth+1,preference,next[next.Count-1]))continue;
                        if(!Compatible(index,state.Chosen,overlap,pairs,options))continue;
                        int[] chosen=new int[depth+1];
                        state.Chosen.CopyTo(chosen,0);
                        chosen[depth]=index;
                        ulong[] covered=new ulong[words];
                        for(int i=0;i<words;i++)covered[i]=state.Covered[i]|option.Mask[i];
                        State child=new State(chosen,covered,bindings,distinct,required,preference);
                        // Best takes full coverage at any depth, so a shorter layout can win over
                        // deeper beam states.
                        if(required==minimum && (best==null||Better(required,bindings,distinct,chosen.Length,preference,best)))
                            best=child;
                        int place=next.Count;
                        while(place>0&&Better(required,bindings,distinct,chosen.Length,preference,next[place-1]))place--;
                        next.Insert(place,child);
                        if(next.Count>limit)next.RemoveAt(limit);
                    }
                }
                // No state could be extended, so deeper searches would also be empty.
                if(next.Count==0)break;
                beam=next;
                // With no full-coverage layout yet, keeps the strongest beam head as a starting
                // point for polishing.
                if(highDensity && best==null && (fallback==null || Better(next[0].Required,next[0].Bindings,next[0].Distinct,next[0].Chosen.Length,next[0].Preference,fallback)))
                    fallback=next[0];
            }
            int[] order=new int[options.Count];
            for(int i=0;i<order.Length;i++)order[i]=i;
            // Fills the remaining stock greedily in rank order before publishing.
            if(best!=null)PublishCompleted(best,ref best,stock,options,mandatory,minimum,overlap,cancellation,order,pairs);
            if(incumbent!=null && incumbent.Count<=stock)
            {
                // Maps choice ids to option indices; -1 marks choices dropped by the per-site
                // filter.
                int[] local=new int[choices.Count];
                Array.Fill(local,-1);
                for(int i=0;i<options.Count;i++)local[options[i].Id]=i;
                State cached=empty;
                foreach(int choice in incumbent)
                {
                    int index=choice>=0&&choice<local.Length?local[choice]:-1;
                    // The incumbent is discarded if any choice was filtered out, repeats an
                    // earlier one (Conflict treats a choice as conflicting with itself) or
                    // overlaps one already taken.
                    if(index<0 || !Compatible(index,cached.Chosen,overlap,pairs,options))
                    {
                        cached=null;
                        break;
                    }
                    cached=AddOption(cached,index,mandatory,options,words);
                }
                if(cached!=null)PublishCompleted(cached,ref best,stock,options,mandatory,minimum,overlap,cancellation,order,pairs);
            }
            int[] exactOrder=order;
            if(exploreSmall && stock>=3 && options.Count>=3)
            {
                // Number of overlapping partners per option, counted once per unordered pair.
                int[] conflicts=new int[options.Count];
                for(int first=0;first<conflicts.Length;first++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    for(int second=first+1;second<conflicts.Length;second++)
                        if(Conflict(first,second,pairs,overlap,options))
                        {
                            conflicts[first]++;
                            conflicts[second]++;
                        }
                }
                int[] alternate=(int[])order.Clone();
                // Re-rank by site size penalised by the number of conflicting sites,
                // then complete a layout greedily for each penalty.
                for(int penalty=3;penalty<=9;penalty+=3)
                {
                    Array.Sort(alternate,(a,b)=>{
                        // Nodes are scaled by options.Count-1, the most conflicts an option can
                        // have, so a penalty of p lets a full conflict count outweigh p nodes.
                        // Example: 5 options, 4 nodes, 2 conflicts, penalty 3 gives 4*4-3*2 = 10.
                        long av=(long)options[a].Nodes*(options.Count-1)-(long)penalty*conflicts[a];
                        long bv=(long)options[b].Nodes*(options.Count-1)-(long)penalty*conflicts[b];
                        int value=bv.CompareTo(av);
                        return value==0?a.CompareTo(b):value;
                    });
                    PublishCompleted(empty,ref best,stock,options,mandatory,minimum,overlap,cancellation,alternate,pairs);
                }
                // The penalty-9 ranking is passed on as the second refill order for polishing.
                exactOrder=alternate;
            }
            if(highDensity && stock>1 && options.Count>2)
                PolishHighDensity(best ?? fallback,options,stock,seed,mandatory,minimum,overlap,cancellation,pairs,ref best,order,exactOrder);
            // Converts option indices back to original choice indices.
            return best==null?Array.Empty<int>():Array.ConvertAll(best.Chosen,i=>options[i].Id);
        }

        /// <summary>
        /// Local search from start: removes one or two anchors, or forces in one option, then
        /// greedily refills from order and alternate, keeping strict improvements. Up to three
        /// passes restart from each new winner.
        /// </summary>
        private static void PolishHighDensity(State start, List<Option> options, int stock, ulong[] seed,
            ulong[] mandatory, int minimum, Func<int,int,bool> overlap, CancellationToken cancellation,
            sbyte[,] pairs, ref State best, int[] order, int[] alternate)
        {
            if(start==null)return;
            // Shared buffer for candidate layouts; Ladder copies it out only when a candidate
            // wins.
            int[] scratch=new int[Math.Min(stock,options.Count)];
            ulong[] covered=new ulong[seed.Length];
            HashSet<int> distinctForces=new HashSet<int>();
            Dictionary<ValueTuple<int,int>,int> perNeighborhood=new Dictionary<ValueTuple<int,int>,int>();
            int[] anchor=null;
            State winner=null;
            int forces=0;
            for(int outerPass=0;outerPass<3;outerPass++)
            {
                cancellation.ThrowIfCancellationRequested();
                anchor=start.Chosen;
                winner=start;

                // Drop single anchors, then pairs of anchors, and refill greedily.
                int expansions=0;
                // Single and paired drops share one budget of 64 expansions per pass.
                for(int first=0;first<anchor.Length&&expansions<64;expansions++,first++)
                {
                    Ladder(first,-1,-1,order);
                    if(alternate!=order)Ladder(first,-1,-1,alternate);
                }
                for(int first=0;first<anchor.Length&&expansions<64;first++)
                for(int second=first+1;second<anchor.Length&&expansions<64;expansions++,second++)
                {
                    Ladder(first,second,-1,order);
                    if(alternate!=order)Ladder(first,second,-1,alternate);
                }

                // Force single options into the anchor, bounded per pass and per neighborhood.
                distinctForces.Clear();
                perNeighborhood.Clear();
                forces=0;
                // At most 96 forced options per pass, tried in both rankings.
                for(int i=0;i<order.Length && forces<96;i++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    Force(order[i]);
                    if(forces<96 && alternate!=order)Force(alternate[i]);
                }

                // The anchor follows every strict improvement until it is a local optimum.
                if(winner==start)break;
                start=winner;
                // Publish accepts the winner only if it covers every mandatory target.
                Publish(winner,ref best,minimum);
            }

            void Force(int choice)
            {
                // Each choice is forced at most once per pass.
                if(!distinctForces.Add(choice))return;
                int first=-1,second=-1,furthest=0;
                for(int i=0;i<anchor.Length;i++)
                {
                    if(choice==anchor[i])return; // Already part of the anchor.
                    // Tracks the anchor holding the highest option index, which is the
                    // lowest-ranked member.
                    if(anchor[i]>anchor[furthest])furthest=i;
                    if(Conflict(choice,anchor[i],pairs,overlap,options))
                    {
                        if(first<0)first=i;
                        else if(second<0)second=i;
                        else return; // More than two anchors would have to be dropped.
                    }
                }
                // Without an overlapping member, drop the lowest-ranked anchor.
                if(first<0 && anchor.Length==stock)first=furthest;
                // Keyed by the anchor positions removed, (-1,-1) when none are; each key allows 16
                // forces per pass.
                var neighborhood=ValueTuple.Create(first,second);
                int count;perNeighborhood.TryGetValue(neighborhood,out count);
                if(count>=16)return;
                perNeighborhood[neighborhood]=count+1;
                forces++;
                Ladder(first,second,choice,order);
                if(alternate!=order)Ladder(first,second,choice,alternate);
            }

            // Builds a layout from the anchor minus positions first and second, plus forced when
            // it is not negative, then appends each ranked choice that conflicts with no member
            // until stock is reached. The winner is replaced only if the result is strictly
            // better.
            void Ladder(int first,int second,int forced,int[] ranking)
            {
                cancellation.ThrowIfCancellationRequested();
                int length=0;
                for(int i=0;i<anchor.Length;i++)
                    if(i!=first&&i!=second)scratch[length++]=anchor[i];
                if(forced>=0)scratch[length++]=forced;
                foreach(int choice in ranking)
                {
                    if(length==stock)break;
                    // Removed anchors are skipped so the refill cannot bring them back; members
                    // already kept are rejected through Conflict's self-conflict rule.
                    if(first>=0&&choice==anchor[first])continue;
                    if(second>=0&&choice==anchor[second])continue;
                    bool clear=true;
                    for(int retain=0;retain<length;retain++)
                        if(Conflict(choice,scratch[retain],pairs,overlap,options)){clear=false;break;}
                    if(clear)scratch[length++]=choice;
                }
                int bindings=0;double preference=0;
                // Coverage starts from the retained targets and reuses one buffer, which is why it
                // is cloned when a layout is kept.
                seed.CopyTo(covered,0);
                for(int i=0;i<length;i++)
                {
                    Option option=options[scratch[i]];
                    bindings+=option.Nodes;preference+=option.Cost;
                    for(int w=0;w<options[0].Mask.Length;w++)covered[w]|=option.Mask[w];
                }
                int distinct=0,required=0;
                for(int w=0;w<covered.Length;w++)
                {
                    distinct+=Pop(covered[w]);
                    required+=Pop(covered[w]&mandatory[w]);
                }
                if(!Better(required,bindings,distinct,length,preference,winner))return;
                int[] chosen=new int[length];
                Array.Copy(scratch,chosen,length);
                winner=new State(chosen,(ulong[])covered.Clone(),bindings,distinct,required,preference);
            }
        }

        /// <summary>
        /// Orders layouts lexicographically: more required coverage, then more bindings (node
        /// counts summed with repeats), then more distinct coverage, then fewer machines, then
        /// lower total cost.
        /// </summary>
        private static bool Better(int required,int bindings,int distinct,int machines,double preference,State other)
        {
            if(required!=other.Required)return required>other.Required;
            if(bindings!=other.Bindings)return bindings>other.Bindings;
            if(distinct!=other.Distinct)return distinct>other.Distinct;
            if(machines!=other.Chosen.Length)return machines<other.Chosen.Length;
            return preference<other.Preference;
        }

        /// <summary>
        /// Returns a new state extended by one option; the input state is not modified.
        /// </summary>
        private static State AddOption(State state,int choice,ulong[] mandatory,
            IReadOnlyList<Option> options,int words)
        {
            Option option=options[choice];
            int[] chosen=new int[state.Chosen.Length+1];
            state.Chosen.CopyTo(chosen,0);
            chosen[chosen.Length-1]=choice;
            ulong[] covered=new ulong[words];
            int distinct=state.Distinct,required=state.Required;
            for(int index=0;index<words;index++)
            {
                ulong added=option.Mask[index]&~state.Covered[index];
                distinct+=Pop(added);
                required+=Pop(added&mandatory[index]);
                covered[index]=state.Covered[index]|option.Mask[index];
            }
            return new State(chosen,covered,state.Bindings+option.Nodes,distinct,required,
                state.Preference+option.Cost);
        }

        private static void PublishCompleted(State state,ref State best,int stock,IReadOnlyList<Option> options,
            ulong[] mandatory,int minimum,Func<int,int,bool> overlap,
            CancellationToken cancellation,int[] ranking,sbyte[,] pairs)
        {
            // Options already in the state are skipped, since Conflict reports a choice as
            // conflicting with itself.
            foreach(int choice in ranking)
            {
                if(state.Chosen.Length>=stock)break;
                cancellation.ThrowIfCancellationRequested();
                if(!Compatible(choice,state.Chosen,overlap,pairs,options))continue;
                state=AddOption(state,choice,mandatory,options,mandatory.Length);
            }
            Publish(state,ref best,minimum);
        }

        private static void Publish(State state,ref State best,int minimum)
        {
            // Empty layouts and layouts missing a mandatory target are never published.
            if(state.Chosen.Length==0 || state.Required!=minimum)return;
            if(best==null||Better(state.Required,state.Bindings,state.Distinct,state.Chosen.Length,state.Preference,best))
                best=state;
        }

        private static bool Compatible(int choice,IReadOnlyList<int> chosen,
            Func<int,int,bool> overlap,sbyte[,] pairs,IReadOnlyList<Option> options)
        {
            foreach(int existing in chosen)if(Conflict(existing,choice,pairs,overlap,options))return false;
            return true;
        }

        private static bool Conflict(int first,int second,sbyte[,] pairs,Func<int,int,bool> overlap,
            IReadOnlyList<Option> options)
        {
            // Identity counts as a conflict, which stops any option being chosen twice.
            if(first==second)return true;
            int left=Math.Min(first,second),right=Math.Max(first,second);
            ref sbyte value=ref pairs[left,right];
            if(value==0)
                value=overlap(options[left].Id,options[right].Id)?(sbyte)-1:(sbyte)1;
            return value<0;
        }

        /// <summary>
        /// Parallel bit count: adds bits in 2-, 4- and 8-bit groups, then sums the bytes through
        /// the multiply.
        /// </summary>
        private static int Pop(ulong value)
        {
            value-=(value>>1)&0x5555555555555555UL;
            value=(value&0x3333333333333333UL)+((value>>2)&0x3333333333333333UL);
            value=(value+(value>>4))&0x0f0f0f0f0f0f0f0fUL;
            return (int)((value*0x0101010101010101UL)>>56);
        }

        /// <summary>
        /// A candidate site with its original choice id, its count of covered target slots, its
        /// cost and its slot mask.
        /// </summary>
        private sealed class Option
        {
            internal readonly int Id,Nodes;
            internal readonly double Cost;
            internal readonly ulong[] Mask;
            internal Option(int id,int nodes,double cost,ulong[] mask){Id=id;Nodes=nodes;Cost=cost;Mask=mask;}
        }

        /// <summary>
        /// Immutable search node: chosen option indices, covered slot mask and the totals that
        /// Better compares.
        /// </summary>
        private sealed class State
        {
            internal readonly int[] Chosen;
            internal readonly ulong[] Covered;
            internal readonly int Bindings,Distinct,Required;
            internal readonly double Preference;
            internal State(int[] chosen,ulong[] covered,int bindings,int distinct,int required,double preference)
            {
                Chosen=chosen;Covered=covered;Bindings=bindings;Distinct=distinct;
                Required=required;Preference=preference;
            }
        }
    }
}
