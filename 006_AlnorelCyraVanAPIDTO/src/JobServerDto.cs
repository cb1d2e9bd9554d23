/*
 * A job's target server by id, name and connection string; the debugger shows Name.
 */
using System;
using System.Diagnostics;

namespace Alnorel.CyraVan.API.DTO;

[DebuggerDisplay("{Name}")]
public class JobServerDto
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string ConnectionString { get; set; }
}
