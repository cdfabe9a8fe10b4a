/*
 * Contract for starting processing over the given list ids and SharePoint lists, stopping it, and
 * checking whether it is running.
 */
using System.Collections.Generic;
using EPiServer.ConnectForSharePoint.Models;

namespace EPiServer.ConnectForSharePoint.Processor
{
    public interface IMetaDataProcessor
    {
        void BeginProcessing(string listids, IEnumerable<SPList> splists);

        void Stop();

        bool IsRunning();
    }
}
