using System;
using System.Diagnostics;
using System.Reflection;

namespace TelroFen.Lib.Exceptions;

/// <summary>
/// Define a custom exception as metadata of method
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class TelroFenExceptionDescriptor : Attribute
{
    public bool ConsoleLog { get; set; }
    public bool ApplicationLog { get; set; }
    public string ResourceKey { get; set; }
}

/// <summary>
/// Generic exception with special marker system
/// </summary>
public class TelroFenException : ApplicationException
{
    public TelroFenException(Exception? innerException, string messageTemplate, params object?[] propertyValues) : base(messageTemplate, innerException)
    {
        // Walks the call stack from the nearest frame outward, and the first method carrying
        // TelroFenExceptionDescriptor wins. If no frame has it, ResourceKey stays null.
        StackTrace st = new();
        foreach (var frame in st.GetFrames())
        {
            _uploaderExceptionDescriptor = frame.GetMethod().GetCustomAttribute<TelroFenExceptionDescriptor>();
            if (_uploaderExceptionDescriptor != null)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Useful for user app interface
    /// </summary>
    public string ResourceKey => _uploaderExceptionDescriptor?.ResourceKey;

    /// <summary>
    /// Special exception marker used by control flow to manage special case exception.
    /// </summary>
    public enum SpecialExceptionMarker
    {
        None = 0,
        AppTooSlow = 1
    }

    /// <summary>
    /// Left at None by the constructor. Throwers set it afterwards for the control flow to read.
    /// </summary>
    public SpecialExceptionMarker SpecialMarker;

    readonly TelroFenExceptionDescriptor _uploaderExceptionDescriptor;
}

/// <summary>
/// Generic exception with special payload
/// </summary>
public class TelroFenException<T> : TelroFenException
{
    public TelroFenException(Exception? innerException, T payload, string messageTemplate, params object?[] propertyValues) : base(innerException, messageTemplate, propertyValues)
    {
        Payload = payload;
    }

    public T Payload { get; set; }
}
