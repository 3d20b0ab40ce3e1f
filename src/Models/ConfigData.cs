/*
 * Plain data record for one file: its name, whether it is done, and when it was last edited.
 */
using System;

namespace Peltebex.ProofMate.Models
{
    public class ConfigData
    {
        public required string FileName { get; set; }

        public bool IsDone { get; set; } = false;

        public DateTime? LastEditTime { get; set; }
    }
}
