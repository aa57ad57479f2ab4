/*
 * Loads an asset by address through the supplied load function and passes it to display, keeping
 * one handle at a time. Each ShowAsync or Clear first releases the previous handle and displays
 * null. A load that finishes after being replaced is dropped without being displayed and without
 * reporting an error.
 */
using System;
using System.Threading.Tasks;
using Syretec;
using UnityEngine;

// Only the latest requested address may publish or release its retained handle.
public sealed class PosterImageBinding<T> where T : UnityEngine.Object
{
    private readonly Func<string, IAddressableLoadHandle<T>> load;
    private readonly Action<T> display;
    private readonly Action<Exception> failed;
    private IAddressableLoadHandle<T> current;

    public PosterImageBinding(Func<string, IAddressableLoadHandle<T>> load, Action<T> display,
        Action<Exception> failed = null)
    {
        this.load = load;
        this.display = display;
        this.failed = failed;
    }

    public async Task ShowAsync(string address)
    {
        Clear();
        if (string.IsNullOrEmpty(address))
        {
            return;
        }

        IAddressableLoadHandle<T> request = null;
        try
        {
            request = load(address);
            current = request;
            var asset = await request.Task;
            // A newer call already released this request through Clear, so nothing is left to
            // release here.
            if (!ReferenceEquals(current, request))
            {
                return;
            }

            if (asset == null)
            {
                throw new InvalidOperationException($"Poster image '{address}' was empty.");
            }

            display(asset);
        }
        catch (Exception exception)
        {
            // If load itself throws, request and current are both null and still match, so the
            // failure is still reported.
            if (ReferenceEquals(current, request))
            {
                Clear();
                failed?.Invoke(exception);
            }
        }
    }

    public void Clear()
    {
        var released = current;
        current = null;
        display(null);
        released?.Release();
    }
}
