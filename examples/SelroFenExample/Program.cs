/*
 * Prints every application from Taacl with its Id, Guid and Name, then, for each of its levels,
 * the Id, Name and Type of every field. Main only constructs the lister and prints, so any failure
 * in the base constructor surfaces before Print runs.
 */
using System;
using EVREREN.Integration.SelroFen;

namespace SelroFenExample
{
    /// <summary>
    /// A caller's tool: the base class reads App.config and signs in before this constructor runs.
    /// </summary>
    public class ApplicationLister : ArcherConnectedApplicationBase
    {
        public void Print()
        {
            foreach (var application in Taacl.GetAllApplications())
            {
                Console.WriteLine("Application {0} {1} {2}", application["Id"], application["Guid"], application["Name"]);
                // If the indexer returns a boxed value, this cast passes only a boxed int; a long
                // or a string throws InvalidCastException.
                foreach (var levelId in Taacl.GetLevelIdsByApplicationId((int)application["Id"]))
                {
                    foreach (var field in Taacl.GetFieldsByLevel(levelId))
                    {
                        Console.WriteLine("  Level {0} field {1} {2} (type {3})", levelId, field["Id"], field["Name"], field["Type"]);
                    }
                }
            }
        }
    }

    public static class Program
    {
        public static void Main()
        {
            new ApplicationLister().Print();
        }
    }
}
