/*
 * Runs one COM+ statistics collection and writes the component records to a JSON file. Any
 * exception is printed to the console instead of escaping.
 */
using System;
using System.Collections;

namespace SelnoNia
{
    class Program
    {
        static void Main(string[] args)
        {
            try {
                string path = @"C:\programData\quanevex3\CS\CSData.json";
                ArrayList objects = CSMonitor.GetData();
                // If no components are found, the file is still overwritten with an empty JSON
                // array.
                string json = "[]";
                if (objects.Count > 0) {
                    json = "[";

                    foreach (COMPlusObject obj in objects)
                    {
                        json += "{";
                        json += "\"name\":\"" + obj.ComponentName.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",";
                        json += "\"package\":\"" + obj.PackageName.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",";
                        json += "\"pid\":" + obj.PID.ToString() +",";
                        json += "\"responseTime\":" + obj.ResponseTime.ToString() + ",";
                        // Numeric fields are written without quotes, so they appear as JSON
                        // numbers.
                        json += "\"objects\":" + obj.Objects.ToString();
                        json += "},";
                    }
                    // Every record ends with a comma, and this strips the last one. For example,
                    // "[{..},{..}," becomes "[{..},{..}" before the closing bracket is appended.
                    json = json.Substring(0, json.Length - 1);
                    json += "]";
                }
                System.IO.File.WriteAllText(path, json);
            } catch(Exception e) {
                Console.WriteLine("Error occured: " + e.ToString());
            }
        }
    }
}
