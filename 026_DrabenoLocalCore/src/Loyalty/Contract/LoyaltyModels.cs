using System.CodeDom.Compiler;

namespace Drabeno.LocalCore.Loyalty.Contract {

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.4.0.0 (NJsonSchema v11.3.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class QuoteResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("appliedRuleIds")]
        public System.Collections.Generic.List<string> AppliedRuleIds { get; set; } = new System.Collections.Generic.List<string>();
    
        [System.Text.Json.Serialization.JsonPropertyName("balance")]
        public double? Balance { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("eligibleRewards")]
        public System.Collections.Generic.List<RewardPreviewDto> EligibleRewards { get; set; } = new System.Collections.Generic.List<RewardPreviewDto>();
    
        [System.Text.Json.Serialization.JsonPropertyName("estimatedEarn")]
        public int EstimatedEarn { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("expiresAt")]
        public System.DateTimeOffset ExpiresAt { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("externalSaleId")]
        public string ExternalSaleId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("ineligibleRewards")]
        public System.Collections.Generic.List<RewardPreviewDto> IneligibleRewards { get; set; } = new System.Collections.Generic.List<RewardPreviewDto>();
    
        [System.Text.Json.Serialization.JsonPropertyName("maxRedeemableKurus")]
        public long MaxRedeemableKurus { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("maxRedeemablePoints")]
        public int MaxRedeemablePoints { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("memberId")]
        public string MemberId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("pointValueKurus")]
        public long PointValueKurus { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("quoteId")]
        public string QuoteId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("saleFingerprint")]
        public string SaleFingerprint { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("spendableBalance")]
        public double? SpendableBalance { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("tier")]
        public string Tier { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("warnings")]
        public System.Collections.Generic.List<string> Warnings { get; set; } = new System.Collections.Generic.List<string>();
    
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties;
    
        [System.Text.Json.Serialization.JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties 
        { 
            get { return _additionalProperties ?? (_additionalProperties = new System.Collections.Generic.Dictionary<string, object>()); } 
            set { _additionalProperties = value; } 
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.4.0.0 (NJsonSchema v11.3.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class ReserveDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("branchId")]
        public string BranchId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("discountKurus")]
        public long? DiscountKurus { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("externalSaleId")]
        public string ExternalSaleId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("memberId")]
        public string MemberId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("orderTotalKurus")]
        public long? OrderTotalKurus { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("proofToken")]
        public string ProofToken { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("quoteId")]
        public string QuoteId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("requestedPoints")]
        public string RequestedPoints { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("saleFingerprint")]
        public string SaleFingerprint { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("selectedRewardIds")]
        public System.Collections.Generic.List<string> SelectedRewardIds { get; set; }
    
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties;
    
        [System.Text.Json.Serialization.JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties 
        { 
            get { return _additionalProperties ?? (_additionalProperties = new System.Collections.Generic.Dictionary<string, object>()); } 
            set { _additionalProperties = value; } 
        }
    }
}
