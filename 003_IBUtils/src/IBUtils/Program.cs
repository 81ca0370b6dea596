/*
 * Console entry point that runs one of the two loaders with fixed folder names. It prints any
 * exception and waits for a key press in every case.
 */
using System;

namespace IBUtils
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // The value is fixed at 2, which loads contract details from "in" to "out".
                // Setting it to 1 writes scanner results to "top_contracts" instead.
                int act = 2;
                switch (act)
                {
                    case 1:
                        {
                            var task = new LoadTopContracts();
                            task.Run("top_contracts");
                            break;
                        }
                    case 2:
                        {
                            var task = new LoadContractDetails();
                            task.Run("in", "out");
                            break;
                        }
                }
                Console.WriteLine("Done. Press key...");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            Console.ReadKey();
        }
    }
}
