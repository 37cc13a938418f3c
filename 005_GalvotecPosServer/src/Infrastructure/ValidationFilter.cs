/*
 * Validates minimal-API endpoint arguments with DataAnnotations before the endpoint runs.
 * InvokeAsync hands each non-null model argument to Validate, which checks the object's attributes
 * and then recurses through public properties into nested models, collections of models and
 * collections of collections. Messages from all arguments collect in one dictionary keyed by
 * camel-cased path, such as "lines[0].unitPrice". If any error exists, RequestValidationException
 * is thrown and the next delegate never runs.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Endpoint filtr validujici argumenty minimalniho API pres DataAnnotations.
/// Porusena pravidla vyhodi <see cref="RequestValidationException"/> se seznamem chyb podle poli.
/// </summary>
public sealed class ValidationFilter : IEndpointFilter
{
    /// <summary>
    /// Deeper objects are silently left unchecked, and this limit also ends recursion on cyclic
    /// object graphs.
    /// </summary>
    const int MaxDepth = 6;

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var errors = new Dictionary<string, List<string>>();
        foreach (var argument in context.Arguments)
        {
            // Null arguments and types outside the Galvotec.Pos namespaces, such as primitives or
            // services, are skipped.
            if (argument is not null && IsModel(argument.GetType()))
                Validate(argument, string.Empty, errors, 0);
        }
        if (errors.Count > 0)
            throw new RequestValidationException(errors.ToDictionary(e => e.Key, e => e.Value.ToArray()));
        return await next(context);
    }

    public static void Validate(object instance, string prefix, Dictionary<string, List<string>> errors, int depth)
    {
        if (depth > MaxDepth)
            return;
        var results = new List<ValidationResult>();
        Validator.TryValidateObject(instance, new ValidationContext(instance), results, validateAllProperties: true);
        foreach (var result in results)
        {
            // A result without member names is filed under the prefix alone, or under the empty
            // key at the top level.
            foreach (var member in result.MemberNames.Any() ? result.MemberNames : [string.Empty])
            {
                // For example, prefix "Lines[2]" and member "UnitPrice" become
                // "lines[2].unitPrice".
                var key = Camel(string.IsNullOrEmpty(prefix) ? member
                    : string.IsNullOrEmpty(member) ? prefix
                    : prefix + "." + member);
                if (!errors.TryGetValue(key, out var list))
                    errors[key] = list = [];
                list.Add(result.ErrorMessage ?? "Hodnota není platná.");
            }
        }

        // Vnorene objekty a kolekce modelu z naseho jmenneho prostoru.
        foreach (var prop in instance.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            // Indexers are skipped because GetValue without index arguments would throw for them.
            if (prop.GetIndexParameters().Length > 0)
                continue;
            // Strings are excluded here because they would otherwise match the IEnumerable branch
            // as character sequences.
            if (prop.GetValue(instance) is not { } value || value is string)
                continue;
            var path = string.IsNullOrEmpty(prefix) ? prop.Name : prefix + "." + prop.Name;
            if (value is System.Collections.IEnumerable list)
            {
                var index = 0;
                foreach (var item in list)
                {
                    // Items that are neither models nor collections, such as numbers, are not
                    // validated.
                    if (item is not null && IsModel(item.GetType()))
                        Validate(item, $"{path}[{index}]", errors, depth + 1);
                    else if (item is System.Collections.IEnumerable inner && item is not string)
                    {
                        // Vnorene kolekce (pole poli).
                        var innerIndex = 0;
                        foreach (var innerItem in inner)
                        {
                            if (innerItem is not null && IsModel(innerItem.GetType()))
                                Validate(innerItem, $"{path}[{index}][{innerIndex}]", errors, depth + 1);
                            innerIndex++;
                        }
                    }
                    index++;
                }
            }
            else if (IsModel(value.GetType()))
                Validate(value, path, errors, depth + 1);
        }
    }

    /// <summary>
    /// Requires a class in a namespace starting with "Galvotec.Pos.", so records and classes
    /// qualify but structs never do.
    /// </summary>
    static bool IsModel(Type type) => type.Namespace?.StartsWith("Galvotec.Pos.", StringComparison.Ordinal) == true && type.IsClass;
    /// <summary>
    /// Only the first character of each dot-separated segment is lowered, so "Lines[0].Name"
    /// becomes "lines[0].name".
    /// </summary>
    static string Camel(string path) => string.Join('.', path.Split('.').Select(p => p.Length == 0 ? p : char.ToLowerInvariant(p[0]) + p[1..]));
}
