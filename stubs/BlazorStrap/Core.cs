// Stand-in for BlazorStrap (not served here): BSColor, IBlazorStrap with its Toaster, and AddBlazorStrap().
// Toasts added through the Toaster are shown by <BSToaster/> and removed after a few seconds or on close.
using Microsoft.Extensions.DependencyInjection;

namespace BlazorStrap
{
    /// <summary>Bootstrap contextual colours (the members the app uses).</summary>
    public enum BSColor
    {
        Primary,
        Secondary,
        Success,
        Warning,
        Danger,
    }

    public interface IBlazorStrap
    {
        Toaster Toaster { get; }
    }

    /// <summary>Options of one toast.</summary>
    public class ToastOptions
    {
        /// <summary>Background colour; null renders a plain toast.</summary>
        public BSColor? Color { get; set; }
    }

    /// <summary>One toast shown by BSToaster.</summary>
    public sealed class ToastItem
    {
        internal ToastItem(string? header, string? content, BSColor? color)
        {
            Header = header;
            Content = content;
            Color = color;
        }

        public string? Header { get; }
        public string? Content { get; }
        public BSColor? Color { get; }
    }

    /// <summary>Holds the toasts on show; thread-safe (toasts are added from event-bus handlers).</summary>
    public class Toaster
    {
        /// <summary>How long a toast stays before it is removed.</summary>
        public static TimeSpan DisplayTime { get; set; } = TimeSpan.FromSeconds(5);

        private readonly object _gate = new();
        private readonly List<ToastItem> _items = new();

        /// <summary>Raised (on any thread) when a toast is added or removed.</summary>
        public event Action? Changed;

        public IReadOnlyList<ToastItem> Children
        {
            get { lock (_gate) return _items.ToArray(); }
        }

        public ToastItem Add(string? header, string? content, Action<ToastOptions>? options = null)
        {
            var o = new ToastOptions();
            options?.Invoke(o);
            var item = new ToastItem(header, content, o.Color);
            lock (_gate) _items.Add(item);
            Changed?.Invoke();
            _ = RemoveLaterAsync(item);
            return item;
        }

        public void Remove(ToastItem item)
        {
            bool removed;
            lock (_gate) removed = _items.Remove(item);
            if (removed) Changed?.Invoke();
        }

        private async Task RemoveLaterAsync(ToastItem item)
        {
            await Task.Delay(DisplayTime).ConfigureAwait(false);
            Remove(item);
        }
    }

    internal sealed class BlazorStrapService : IBlazorStrap
    {
        public Toaster Toaster { get; } = new();
    }

    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddBlazorStrap(this IServiceCollection services)
        {
            services.AddScoped<IBlazorStrap, BlazorStrapService>();
            return services;
        }
    }

    internal static class BSColorExtensions
    {
        public static string Css(this BSColor color) => color.ToString().ToLowerInvariant();
    }
}

namespace BlazorStrap.Extensions.BSModal
{
    /// <summary>Stand-in: the app only imports this namespace; nothing in it is called.</summary>
    public static class BSModalExtensions
    {
    }
}
