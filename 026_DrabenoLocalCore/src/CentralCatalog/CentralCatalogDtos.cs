/*
 * Outcomes of central catalog barcode lookups and of batch submissions.
 */
namespace Drabeno.LocalCore.CentralCatalog;

public enum CentralCatalogLookupStatus { Found, NotFound, Unavailable }

public enum CentralCatalogSubmitStatus { Accepted, Unavailable, RejectedBatch }
