namespace RalteTor.Edge.Core;

// Read-only result of evaluating applicable catalog promotions against a
// basket. Applies=false (every other field default) means "no promotion applies".
public sealed record PromotionEvaluation(bool Applies, long PromotionId, string Name, decimal Discount, string DiscountType);
