/*
 * Plain data holder for one log message, with a timestamp, several integer fields and a raw byte
 * payload, and no logic.
 */
using System;

namespace FingertipDataAddin.WebClient
{
    public class LogMessage
    {
        /// <summary>
        /// Time is a public field, while every other member is an auto-property.
        /// </summary>
        public DateTime Time;
        public int Length { get; set; }
        public int Version { get; set; }
        public int ThreadId { get; set; }
        public uint Seq { get; set; }
        public int Count { get; set; }
        public int PK { get; set; }
        /// <summary>
        /// Data stays null until assigned, and nothing here ties its length to Length.
        /// </summary>
        public byte[] Data { get; set; }
    }
}
