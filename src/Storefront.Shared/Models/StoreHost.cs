/*
 * Store hosts and tenants, linking each host to its tenant and each tenant to its hosts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storefront.Shared.Models;

public class StoreHost
{
    public long? HostId { get; set; }
    public long? TenantId { get; set; }
    public string Hostname { get; set; }
    public string Theme { get; set; }
    public bool IsRedirect { get; set; }
    public StoreTenant Tenant { get; set; }

    public override string ToString()
    {
        return Hostname;
    }
}

public class StoreTenant
{
    public long? TenantId { get; set; }
    public string Store { get; set; }
    public string Status { get; set; }
    public List<StoreHost> Hosts { get; set; }

    public StoreHost GetHostByThemeName(string themeName)
    {
        // Returns the first host whose theme matches ignoring case, or null when none does or
        // Hosts is null; every host needs a non-null Theme.
        return Hosts?.FirstOrDefault(host => host.Theme.Equals(themeName, StringComparison.InvariantCultureIgnoreCase));
    }
}
