/*
 * A short host that does a softphone-integration host's part: it finds the ShoreTel part through
 * MEF in the build output, starts it in focus with the headsets named on the command line, and
 * stops it at Enter. Usage: Example.exe [USB device path ...]
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition.Hosting;
using SoftphoneIntegrationPartInterface;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            CompositionContainer container = new CompositionContainer(
                new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory, "ShoretelIntegration_Part.dll"));
            ISoftphoneIntegrationPart part = container.GetExportedValue<ISoftphoneIntegrationPart>();
            Console.WriteLine("Name: {0}, softphone: {1}, installed: {2}", part.Name, part.SoftphoneName, part.IsSoftphoneInstalled);
            Console.WriteLine("State: {0}", part.CurrentIntegrationState);

            ((INotifyPropertyChanged)part).PropertyChanged += (sender, e) => Console.WriteLine("State: {0}", part.CurrentIntegrationState);
            part.ExceptionFromWorkerThread += (sender, exception) => Console.WriteLine("Integration thread failed: {0}", exception.Message);
            part.SoftphoneInFocus = part.Id;
            part.Start();
            part.DeviceAdded(new List<string>(args));

            Console.WriteLine("Press Enter to stop");
            Console.ReadLine();
            part.DeviceRemoved(new List<string>(args));
            part.Stop();
        }
    }
}
