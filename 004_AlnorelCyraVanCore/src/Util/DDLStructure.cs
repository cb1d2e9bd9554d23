/*
 * A value and display-text pair held in a mutable struct.
 */
using System.Data.Common;

namespace Alnorel.CyraVan.Core.Util;

public struct DDLStructure
{
	public string Value { get; set; }
	public string Text { get; set; }
}
