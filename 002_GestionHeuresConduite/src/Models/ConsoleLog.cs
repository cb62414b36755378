/*
 * A timestamped message with a type label, stamped with the local time at creation; each static
 * factory builds an entry carrying one of the five labels listed on Type.
 */
using System;

namespace GestionHeuresConduite.Models
{
    public class ConsoleLog
    {
        public DateTime Timestamp { get; set; }
        public string Type { get; set; } = "Info"; // Info, Success, Warning, Error, Data
        public string Message { get; set; } = "";
        
        /// <summary>
        /// The parameterless constructor also stamps the time, so entries built with object
        /// initializers get a creation time too.
        /// </summary>
        public ConsoleLog()
        {
            Timestamp = DateTime.Now;
        }
        
        public ConsoleLog(string type, string message)
        {
            Timestamp = DateTime.Now;
            Type = type;
            Message = message;
        }
        
        public static ConsoleLog Info(string message) => new ConsoleLog("Info", message);
        public static ConsoleLog Success(string message) => new ConsoleLog("Success", message);
        public static ConsoleLog Warning(string message) => new ConsoleLog("Warning", message);
        public static ConsoleLog Error(string message) => new ConsoleLog("Error", message);
        public static ConsoleLog Data(string message) => new ConsoleLog("Data", message);
    }
}
