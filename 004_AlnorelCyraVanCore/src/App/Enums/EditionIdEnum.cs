/*
 * Members carry fixed int values, several of them negative, which needs the default int backing;
 * changing any value changes what that member matches.
 */
namespace Alnorel.CyraVan.Core.App.Enums;

public enum EditionIdEnum
{
	Enterprise = 1804890536,
	EnterpriseCoreBasedLicensing = 1872460670,
	EnterpriseEvaluation = 610778273,
	BusinessIntelligence = 284895786,
	Developer = -2117995310,
	Express = -1592396055,
	ExpressWithAdvancedServices = -133711905,
	Standard = -1534726760,
	Web = 1293598313,
	DatabaseSqlOrAzureSynapse = 1674378470,
	SqlEdgeAzureDeveloper = -1461570097,
	SqlEdgeAzure = 1994083197
}
