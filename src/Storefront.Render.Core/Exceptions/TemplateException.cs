/*
 * Exception type for template errors that carries only a message.
 */
using System;

namespace Storefront.Render.Core.Exceptions;


public class TemplateException : Exception
{
    public TemplateException(string message) : base(message) { }
}
