// Example: NewLiveExample PORT [--firmware FILE] [Name,User,Password,PLMN,Auth ...]
// reads the unit's identity, writes the APNs given and reads them back, then updates the firmware.
using System;
using System.Collections.Generic;
using BRADEDEX.Devices;
using BRADEDEX.InformationTypes;

class Program
{
    static int Main(string[] args)
    {
        // The port is the first argument; without any argument this throws
        // IndexOutOfRangeException before anything is opened.
        var unit = new NewLive(args[0]);
        if (!unit.GetSystemData())
            return 1;
        Console.WriteLine($"software {unit.SoftwareVersion}, hardware {unit.HardwareVersion}, serial {unit.Serialnumber}, IMEI {unit.IMEI}, modem {unit.ModemSoftwareVersion}, test {unit.TestVersion}");

        string firmware = null;
        var apns = new List<APN>();
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--firmware")
                firmware = args[++i];
            else
            {
                // Each APN needs at least five comma-separated fields
                // (Name,User,Password,PLMN,Auth); fewer throw, and extra fields are ignored.
                string[] fields = args[i].Split(',');
                apns.Add(new APN(fields[0], fields[1], fields[2], fields[3], fields[4]));
            }
        }
        // This runs even without APN arguments, and then writes an empty list.
        Console.WriteLine("APNs written: " + unit.SetAPNs(apns));
        Console.WriteLine("APNs read: " + unit.GetAPNs());
        foreach (APN apn in unit.APNs)
            Console.WriteLine($"  {apn.Name} user {apn.User} password {apn.Password} PLMN {apn.PLMN} {APN.AuthenticationTypeToString(apn.AuthenticationType)}");

        if (firmware != null)
        {
            // Handlers are attached before UpdateDevice so that the first progress report is
            // printed too.
            unit.UpdateProcessReport += (sender, percent) => Console.WriteLine($"update {percent} %");
            unit.UpdateFinished += sender => Console.WriteLine("update finished");
            Console.WriteLine("update: " + unit.UpdateDevice(firmware));
        }
        // Only a failed GetSystemData gives exit code 1; a false result from SetAPNs or
        // UpdateDevice still returns 0.
        return 0;
    }
}
