/*
 * Log entry record with ID as primary key via Key, holding message, level, request ID and identity
 * value.
 */
using System.ComponentModel.DataAnnotations;

namespace LogCmdlet.Models
{
    public class Log
    {
        [Key]
        public int ID { get; set; }
        public string Message { get; set; }
        public int LogLevel { get; set; }
        public string RequestID { get; set; }
        public string IdentityValue { get; set; }
    }
}
