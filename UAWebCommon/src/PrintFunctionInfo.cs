/*
 * Writes the calling member's name to the console in brackets, e.g. "[UpdateIndex]", supplied
 * through CallerMemberName.
 */
using System;
using System.Runtime.CompilerServices;

namespace UAWebCommon
{
    public class PrintFunctionInfo
    {
        public static void PrintInfo([CallerMemberName] string sCallerMember = "")
        {
            Console.WriteLine("[" + sCallerMember + "]");
        }
    }
}
