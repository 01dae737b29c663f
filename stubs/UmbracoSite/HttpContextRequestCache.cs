// The stand-in site's request cache: Umbraco's own lives in Umbraco.Cms.Web.Common, which cannot
// be restored here. It keeps one DictionaryAppCache in the current request's HttpContext.Items.
using System.Collections;
using Umbraco.Cms.Core.Cache;

namespace UmbracoSite;

/// <summary>
/// An IRequestCache that lives for one request; outside a request nothing is kept.
/// </summary>
public class HttpContextRequestCache : IRequestCache
{
    /// <summary>
    /// Outside a request each call gets a new cache, so whatever Set stores is lost; Umbraco's own
    /// returns false from Set there.
    /// </summary>
    private static readonly object _itemsKey = new();

    private readonly IHttpContextAccessor _httpContextAccessor;

    public HttpContextRequestCache(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    private DictionaryAppCache Cache
    {
        get
        {
            var context = _httpContextAccessor.HttpContext;
            if (context == null)
            {
                return new DictionaryAppCache();
            }

            return (DictionaryAppCache)(context.Items[_itemsKey] ??= new DictionaryAppCache());
        }
    }

    public bool IsAvailable => _httpContextAccessor.HttpContext != null;

    public object? Get(string key) => Cache.Get(key);

    public object? Get(string key, Func<object?> factory) => Cache.Get(key, factory);

    public IEnumerable<object?> SearchByKey(string keyStartsWith) => Cache.SearchByKey(keyStartsWith);

    public IEnumerable<object?> SearchByRegex(string regex) => Cache.SearchByRegex(regex);

    public bool Set(string key, object? value) => Cache.Set(key, value);

    public bool Remove(string key) => Cache.Remove(key);

    public void Clear() => Cache.Clear();

    public void Clear(string key) => Cache.Clear(key);

    public void ClearOfType(Type type) => Cache.ClearOfType(type);

    public void ClearOfType<T>() => Cache.ClearOfType<T>();

    public void ClearOfType<T>(Func<string, T, bool> predicate) => Cache.ClearOfType(predicate);

    public void ClearByKey(string keyStartsWith) => Cache.ClearByKey(keyStartsWith);

    public void ClearByRegex(string regex) => Cache.ClearByRegex(regex);

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => Cache.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
