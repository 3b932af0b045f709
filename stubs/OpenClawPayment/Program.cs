// Stand-in for OpenClawPayment.exe, the payment program that the purchase starts. Billing is not
// rebuilt: this takes no payment and never writes the result file
// (%TEMP%\OpenClawPayment_result.txt), so every purchase ends unpaid.
using System;

internal static class Program
{
    private static int Main(string[] args)
    {
        // args: price, package, order number, email
        Console.WriteLine("OpenClawPayment stand-in: no payment taken for " + string.Join(" ", args));
        return 0;
    }
}
