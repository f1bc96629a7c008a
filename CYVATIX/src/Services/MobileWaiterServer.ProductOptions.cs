/*
 * Answers a mobile waiter's request for a product's add-on choices and returns a tuple of status,
 * content and content type. After authorizing the token and loading the product, it collects the
 * extra groups linked to the product directly and through its category, then returns the product
 * with each group's active options as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using CYVATIX.Data;
using CYVATIX.Models;
using QRCoder;

namespace CYVATIX.Services;

public sealed partial class MobileWaiterServer : IDisposable
{
    (int status, string content, string type) ProductOptions(string body)
    {
        var req = JsonSerializer.Deserialize<ProductOptionsRequest>(body, JsonOpts);
        // If the body deserializes to null, req?.Token passes null, so authorization runs before
        // the request itself is checked.
        var (session, error) = Authorize(req?.Token);
        if (error is not null) return error.Value;
        if (req == null || req.ProductId <= 0) return JsonError(400, "Ürün seçilmedi.");

        using var db = new AppDbContext();
        var product = db.Products.Find(req.ProductId);
        if (product == null) return JsonError(404, "Ürün bulunamadı.");

        var groupIds = db.ProductExtraGroups
            .Where(x => x.ProductId == req.ProductId)
            .Select(x => x.MenuExtraGroupId)
            .ToList();
        // Category links add groups shared by products of the same category; a group linked both
        // ways is counted twice until the Distinct below.
        groupIds.AddRange(db.CategoryExtraGroups
            .Where(x => x.Category == product.Category)
            .Select(x => x.MenuExtraGroupId)
            .ToList());
        groupIds = groupIds.Distinct().ToList();

        var groups = db.MenuExtraGroups
            .Where(x => groupIds.Contains(x.Id))
            .OrderBy(x => x.Id)
            .ToList();

        // Only active options are loaded, so a group whose options are all inactive is still sent,
        // with an empty options list.
        var options = db.MenuExtraOptions
            .Where(x => x.IsActive && groupIds.Contains(x.MenuExtraGroupId))
            .OrderBy(x => x.Id)
            .ToList();

        var productDto = new { productId = product.Id, name = product.Name, price = product.Price };
        // Each group's options are matched in memory from the list already loaded, in ascending Id
        // order.
        var groupsDto = groups.Select(g => new
        {
            id = g.Id,
            name = g.Name,
            isRequired = g.IsRequired,
            multiSelect = g.MultiSelect,
            options = options
                .Where(o => o.MenuExtraGroupId == g.Id)
                .Select(o => new { id = o.Id, name = o.Name, extraPrice = o.ExtraPrice }),
        });

        return JsonOk(new { success = true, product = productDto, groups = groupsDto });
    }
}
