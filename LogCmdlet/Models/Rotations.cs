/*
 * Record with a Key ID and an optional rotation time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace LogCmdlet.Models
{
    public class Rotations
    {
        [Key]
        public int ID { get; set; }

        public DateTime? RotationTime { get; set; }

    }
}
