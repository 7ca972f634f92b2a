/*
 * Holds one MouseAssignment per Channel value in a private array that Json.NET fills through the
 * constructor and writes from the field. The constructor copies its argument, so later indexer
 * writes change only this copy. ToString gives the comma list that MouseAssignmentParamSet writes
 * after its name.
 */
using System;
using System.Linq;

using Newtonsoft.Json;

namespace briveDor.Parameters
{
    /// <summary>
    /// The mouse function of each channel, indexed by channel.
    /// </summary>
    public class MouseAssignments
    {
        [JsonProperty]
        private MouseAssignment[] assignments;

        [JsonIgnore]
        public int Length { get { return assignments.Length; } }

        [JsonConstructor]
        public MouseAssignments(MouseAssignment[] assignments)
        {
            // Rejects any length other than the count of Channel values, so every channel index is
            // valid for the indexer.
            if (assignments.Length != Enum.GetValues(typeof(Channel)).Length)
                throw new ArgumentOutOfRangeException("assignments", "The length must be equal to the number of channels: " + Enum.GetValues(typeof(Channel)).Length);
            this.assignments = new MouseAssignment[assignments.Length];
            assignments.CopyTo(this.assignments, 0);
        }

        public MouseAssignment this[int i]
        {
            get { return assignments[i]; }
            set { assignments[i] = value; }
        }

        public Channel? IndexOfAssignment(MouseAssignment assignment)
        {
            // Returns the first match, so with duplicates the lowest index wins; position i is
            // cast straight to the Channel whose value is i.
            for (int i = 0; i < assignments.Length; i++)
            {
                if (assignments[i] == assignment)
                    return (Channel?)i;
            }
            return null;
        }

        public override string ToString()
        {
            return string.Join(",", assignments.Select(a => a.ToString()));
        }
    }
}
