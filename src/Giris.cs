/*
 * Starts the program by handing a new PazarKarProSektoru and the arguments to Baslat.Calistir.
 */
using System;
using CY.Arayuz;
using CY.Veri;

namespace PazarKarPro
{
    public static class Giris
    {
        /// <summary>
        /// Runs the main thread in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // The value Calistir returns becomes the process exit code.
            return Baslat.Calistir(new PazarKarProSektoru(), args);
        }
    }
}
