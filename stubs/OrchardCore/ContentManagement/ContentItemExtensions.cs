// Stand-in for Orchard Core's content item extensions (OrchardCore.ContentManagement): typed access to parts stored in the item's JSON.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Settings;

namespace OrchardCore.ContentManagement;

public static class ContentItemExtensions
{
    /// <summary>Returns a deep copy of the content item (same ids, same document id).</summary>
    public static ContentItem Clone(this ContentItem contentItem)
    {
        var clone = JsonSerializer.Deserialize<ContentItem>(JsonSerializer.SerializeToNode(contentItem, JOptions.Default), JOptions.Default)!;
        clone.Id = contentItem.Id;
        return clone;
    }

    /// <summary>Merges JSON (a content object, a content item or any object) into the item's content.</summary>
    public static ContentItem Merge(this ContentItem contentItem, object content, JsonMergeSettings? jsonMergeSettings = null)
    {
        var source = content as JsonObject ?? JsonSerializer.SerializeToNode(content, content.GetType(), JOptions.Default) as JsonObject ?? [];
        var properties = (JsonObject)source.DeepClone();
        foreach (var name in new[] { nameof(ContentItem.DisplayText), nameof(ContentItem.Owner), nameof(ContentItem.Author) })
        {
            if (properties.Remove(name, out var value) && value is not null)
            {
                var text = value.ToString();
                if (name == nameof(ContentItem.DisplayText)) contentItem.DisplayText = text;
                else if (name == nameof(ContentItem.Owner)) contentItem.Owner = text;
                else contentItem.Author = text;
            }
        }

        foreach (var name in new[] { nameof(ContentItem.ContentItemId), nameof(ContentItem.ContentItemVersionId), nameof(ContentItem.ContentType),
            nameof(ContentItem.Latest), nameof(ContentItem.Published), nameof(ContentItem.ModifiedUtc), nameof(ContentItem.PublishedUtc),
            nameof(ContentItem.CreatedUtc), nameof(ContentItem.Id) })
        {
            properties.Remove(name);
        }

        JsonMerge.Merge(contentItem.Content, properties);
        return contentItem;
    }

    /// <summary>Reads the part or field stored under <paramref name="name"/> as <paramref name="contentElementType"/>, or null.</summary>
    public static ContentElement? Get(this ContentElement contentElement, Type contentElementType, string name)
    {
        if (contentElement.Content[name] is not JsonObject json)
        {
            return null;
        }

        var element = (ContentElement)(json.Deserialize(contentElementType, JOptions.Default) ?? Activator.CreateInstance(contentElementType)!);
        element.Content = json;
        return element;
    }

    /// <summary>Reads the part or field stored under <paramref name="name"/>, or null.</summary>
    public static TElement? Get<TElement>(this ContentElement contentElement, string name) where TElement : ContentElement =>
        (TElement?)contentElement.Get(typeof(TElement), name);

    /// <summary>Reads the part named like its type.</summary>
    public static TPart? As<TPart>(this ContentElement contentElement) where TPart : ContentPart =>
        contentElement.Get<TPart>(typeof(TPart).Name);

    /// <summary>Reads the part named like its type when the item has it.</summary>
    public static bool TryGet<TPart>(this ContentElement contentElement, out TPart part) where TPart : ContentPart
    {
        part = contentElement.As<TPart>()!;
        return part is not null;
    }

    /// <summary>Adds an empty part named like its type when the item does not have it yet.</summary>
    public static TPart Weld<TPart>(this ContentElement contentElement) where TPart : ContentPart, new()
    {
        var part = contentElement.As<TPart>();
        if (part is null)
        {
            part = new TPart();
            contentElement.Weld(typeof(TPart).Name, part);
        }

        return part;
    }

    /// <summary>Adds <paramref name="part"/> under <paramref name="name"/> when the item does not have that part yet.</summary>
    public static ContentElement Weld(this ContentElement contentElement, string name, ContentElement part)
    {
        if (contentElement.Content[name] is not JsonObject)
        {
            contentElement.Apply(name, part);
        }

        return contentElement;
    }

    /// <summary>Writes the part's properties into the JSON stored under <paramref name="name"/>.</summary>
    public static ContentElement Apply(this ContentElement contentElement, string name, ContentElement element)
    {
        var properties = JsonSerializer.SerializeToNode(element, element.GetType(), JOptions.Default) as JsonObject ?? [];
        if (contentElement.Content[name] is not JsonObject target)
        {
            target = ReferenceEquals(element.Content.Parent, null) ? element.Content : [];
            contentElement.Content[name] = target;
        }

        foreach (var (key, value) in properties.ToArray())
        {
            properties.Remove(key);
            target[key] = value;
        }

        element.Content = target;
        return contentElement;
    }

    /// <summary>Loads (or creates) the part named like its type, changes it and writes it back.</summary>
    public static ContentElement Alter<TPart>(this ContentElement contentElement, Action<TPart> action) where TPart : ContentPart, new() =>
        contentElement.Alter(typeof(TPart).Name, action);

    /// <summary>Loads (or creates) the part or field under <paramref name="name"/>, changes it and writes it back.</summary>
    public static ContentElement Alter<TElement>(this ContentElement contentElement, string name, Action<TElement> action) where TElement : ContentElement, new()
    {
        var element = contentElement.Get<TElement>(name) ?? new TElement();
        action(element);
        return contentElement.Apply(name, element);
    }
}

/// <summary>Merges one JSON object into another: objects merge recursively, arrays and values are replaced, nulls are skipped.</summary>
internal static class JsonMerge
{
    public static void Merge(JsonObject target, JsonObject source)
    {
        foreach (var (name, value) in source.ToArray())
        {
            if (value is null)
            {
                continue;
            }

            if (value is JsonObject sourceObject && target[name] is JsonObject targetObject)
            {
                Merge(targetObject, sourceObject);
            }
            else
            {
                target[name] = value.DeepClone();
            }
        }
    }
}
