/*
 * Immutable record shapes for the recipe API: a detailed recipe view with its cost and margin
 * totals, items and warnings, a flatter per-product list row, and a clone request that names a
 * source product.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace Drabeno.LocalCore.Restaurant.Recipes;

// ─── API model — recipe view w/ totals ──────────────────────────────
public sealed record RecipeView(
    string RecipeId, string ProductId, string ProductName, string Name,
    int Version, bool IsActive, long YieldQty, string YieldUnit, int PortionCount,
    int PrepLossBp, int CookLossBp, string? Notes,
    // totals
    long SalePriceMinor, long RecipeCostMinor, int FoodCostBp,
    long MarginMinor, int GrossMarginBp, int TargetFoodCostBp, long SuggestedPriceMinor,
    IReadOnlyList<RecipeItemView> Items, IReadOnlyList<string> Warnings);

/// <summary>
/// Keyed by product and not by recipe, so a product can be listed with HasRecipe false.
/// </summary>
public sealed record RecipeListRow(
    string ProductId, string ProductName, string CategoryName,
    bool HasRecipe, bool TrackStock, bool IsSemiFinished,
    long SalePriceMinor, long RecipeCostMinor, int FoodCostBp);

/// <summary>
/// Carries only the source product; the target of the copy is not part of this body.
/// </summary>
public sealed record RecipeCloneRequest(string SourceProductId);
