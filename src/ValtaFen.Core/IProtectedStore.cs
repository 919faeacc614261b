/*
 * Contract for reading, writing and deleting typed values kept under a name.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ValtaFen.Core;

public interface IProtectedStore
{
    T? Read<T>(string name);
    void Write<T>(string name, T value);
    void Delete(string name);
}
