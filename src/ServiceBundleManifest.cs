/*
 * Holds the manifest as an ordered list of text lines. A header is preceded by a null entry
 * standing for a blank line, and an error is stored as "Error:" followed by the exception's full
 * text.
 */
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using System;
using System.Collections.Generic;

namespace Brimerel.Agent.ServiceBundle
{
    public class ServiceBundleManifest : IServiceBundleManifest
    {
        public List<string> Lines { get; } = new List<string>();

        public void AddHeader(string header)
        {
            AddBlankLine();
            Lines.Add($"========== {header}");
        }

        public void AddLine(string line)
        {
            Lines.Add(line);
        }

        public void AddError(Exception ex)
        {
            Lines.Add($"Error:\n{ex}");
        }

        public void AddBlankLine()
        {
            Lines.Add(null);
        }
    }
}
