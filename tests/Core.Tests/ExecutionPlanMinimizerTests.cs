/*
 * Checks that ExecutionPlanMinimizer.Minimize removes cost estimates, memory grant data, statement
 * text, defined values and column database qualifiers from a SQL Server showplan while keeping its
 * operators. It also checks that input it cannot parse comes back exactly as given.
 */
using Alnorel.CyraVan.Core.Util;
using Xunit;

namespace Core.Tests;

public class ExecutionPlanMinimizerTests
{
    /// <summary>
    /// The showplan namespace, declared as the default namespace of the sample so its elements sit
    /// where real plans put them.
    /// </summary>
    private const string Ns = "http://schemas.microsoft.com/sqlserver/2004/07/showplan";

    [Fact]
    public void Minimize_TrimsCostsNestedOutputsAndMetadata_KeepsShape()
    {
        // Two nested RelOps are used because the outer one must keep its OutputList while the
        // inner one loses it. The assertions on columns A and B tell the two apart.
        var plan = $"""
            <ShowPlanXML xmlns="{Ns}"><BatchSequence><Batch><Statements>
              <StmtSimple StatementText="SELECT * FROM dbo.T">
                <QueryPlan>
                  <MemoryGrantInfo SerialRequiredMemory="16" />
                  <RelOp NodeId="0" PhysicalOp="Nested Loops" EstimateIO="0.1" EstimateCPU="0.2" AvgRowSize="11">
                    <OutputList><ColumnReference Database="[db]" Schema="[dbo]" Table="[T]" Column="A" /></OutputList>
                    <RelOp NodeId="1" PhysicalOp="Index Scan" EstimatedTotalSubtreeCost="3">
                      <OutputList><ColumnReference Column="B" /></OutputList>
                      <IndexScan><DefinedValues /><Object Table="[T]" /></IndexScan>
                    </RelOp>
                  </RelOp>
                </QueryPlan>
              </StmtSimple>
            </Statements></Batch></BatchSequence></ShowPlanXML>
            """;

        var result = ExecutionPlanMinimizer.Minimize(plan);

        Assert.DoesNotContain("EstimateIO", result);
        Assert.DoesNotContain("EstimatedTotalSubtreeCost", result);
        Assert.DoesNotContain("MemoryGrantInfo", result);
        Assert.DoesNotContain("StatementText", result);
        Assert.DoesNotContain("DefinedValues", result);
        Assert.DoesNotContain("Database=", result);
        Assert.Contains("Column=\"A\"", result); // the top RelOp keeps its output list
        Assert.DoesNotContain("Column=\"B\"", result); // the nested one loses it
        Assert.Contains("PhysicalOp=\"Index Scan\"", result);
    }

    [Fact]
    public void Minimize_ReturnsMalformedPlanUnchanged()
    {
        // The unclosed element makes the XML unparsable. The exact input string is expected back,
        // not an empty or partial result.
        Assert.Equal("<ShowPlanXML><unclosed>", ExecutionPlanMinimizer.Minimize("<ShowPlanXML><unclosed>"));
    }
}
