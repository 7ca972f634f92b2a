/*
 * Defines parameter objects that Newtonsoft.Json can read and write. MultiTap pairs a state with
 * input and output times in milliseconds. ChannelAssignments keeps one assignment per Channel
 * value in a fixed-length array. Both its JSON constructor and its indexer setter run Validate
 * before anything is stored, so the array changes only when the whole new set passes. Both classes
 * render themselves as comma-separated text.
 */
using System;
using System.Linq;

using Newtonsoft.Json;

namespace briveDor.Parameters
{
    public class MultiTap
    {
        [JsonProperty]
        public MultiTapState State { get; set; }

        [JsonProperty]
        public uint InputTime_ms { get; set; }

        [JsonProperty]
        public uint OutputTime_ms { get; set; }

        [JsonConstructor]
        public MultiTap(MultiTapState state, uint inputTime, uint outputTime)
        {
            State = state;
            InputTime_ms = inputTime;
            OutputTime_ms = outputTime;
        }

        public override string ToString()
        {
            // For input 100 and output 250 this gives "100,250," followed by the state's text.
            return InputTime_ms + "," + OutputTime_ms + "," + State.ToString();
        }
    }

    public class ChannelAssignments
    {
        [JsonProperty]
        private ChannelAssignment[] assignments;

        [JsonIgnore]
        public int Length { get { return assignments.Length; } }

        [JsonConstructor]
        public ChannelAssignments(ChannelAssignment[] assignments)
        {
            Validate(assignments);
            // The stored array is sized from the Channel count rather than taken from the caller,
            // so later changes to the caller's array do not reach this object.
            this.assignments = new ChannelAssignment[Enum.GetValues(typeof(Channel)).Length];
            assignments.CopyTo(this.assignments, 0);
        }

        public ChannelAssignment this[int i]
        {
            get
            { 
                return assignments[i]; 
            }

            set 
            {
                // The change is made on a copy, so if Validate throws, the stored assignments stay
                // untouched.
                ChannelAssignment[] a = new ChannelAssignment[Enum.GetValues(typeof(Channel)).Length];
                assignments.CopyTo(a, 0);
                a[i] = value;
                Validate(a);
                a.CopyTo(assignments, 0);
            }
        }

        public bool Contains(ChannelAssignment assignment)
        {
            foreach (ChannelAssignment c in assignments)
            {
                if (c == assignment)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first slot holding the assignment, cast to Channel, or null when none
        /// matches; the cast treats slot i as Channel value i.
        /// </summary>
        public Channel? IndexOfAssignment(ChannelAssignment assignment)
        {
            for (int i = 0; i < assignments.Length; i++)
            {
                if(assignments[i] == assignment)
                    return ((Channel?)i);
            }
            return null;
        }

        private void Validate(ChannelAssignment[] assignments)
        {
            if (assignments.Length != Enum.GetValues(typeof(Channel)).Length)
                throw new ArgumentOutOfRangeException("assignments", "The length must be equal to the number of channels: " + Enum.GetValues(typeof(Channel)).Length);

            ChannelAssignment[] t = new ChannelAssignment[Enum.GetValues(typeof(Channel)).Length];
            assignments.CopyTo(t, 0);

            // Check if TTS exists
            bool hasTTS = false;
            // This first pass only records whether TTS appears anywhere, because the second pass
            // needs that before it checks each slot.
            for (int i = 0; i < Enum.GetValues(typeof(Channel)).Length; i++)
            {
                if (t[i] == ChannelAssignment.TTS)
                    hasTTS = true;
            }

            // Check for repeated channels
            for (int i = 0; i < Enum.GetValues(typeof(Channel)).Length; i++)
            {
                // NONE and SAFETYSW may repeat; any other value, TTS included, may occupy only one
                // slot.
                if (t[i] != ChannelAssignment.NONE && t[i] != ChannelAssignment.SAFETYSW)
                {
                    for (int j = 0; j < Enum.GetValues(typeof(Channel)).Length; j++)
                    {
                        if ((i != j) && (t[i] == t[j]))
                        {
                            // Channels are reported 1-based, so a duplicate in slots 0 and 2 names
                            // ch1 and ch3.
                            throw new ArgumentOutOfRangeException("ch" + (i + 1) + " and ch" + (j + 1), t[i], "Illegal duplicate channel assignment ch" + (i + 1) + " and ch" + (j + 1));
                        }
                    }
                }

                // Once TTS is present, any slot with another value is rejected: TTS in slot 0 and
                // a different value in slot 1 throws for ch2.
                if (hasTTS && (t[i] != ChannelAssignment.NONE && t[i] != ChannelAssignment.SAFETYSW && t[i] != ChannelAssignment.TTS))
                {
                    throw new ArgumentOutOfRangeException("ch" + (i + 1), t[i], "Only NONE and SAFETYSW assignments are allowed with TTS");
                }
            }
        }

        public override string ToString()
        {
            // Each slot's text is joined with commas in channel order.
            return string.Join(",", assignments.Select(a => a.ToString()));
        }
    }
}
