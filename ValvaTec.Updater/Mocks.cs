/*
 * Test implementations of the update pipeline interfaces that complete at once with fixed values,
 * so the check, download and apply flow can run without a network or installer. Each one calls
 * complete synchronously on the caller's thread and never calls error.
 */
using System;

namespace ValvaTec.Updater
{
    public static class Mocks
    {
        // Each mock allows update check via web to be tested without a real check

        public class MockUpdateCheckDataProvider : IUpdateCheckDataProvider
        {
            /// <summary>
            /// Public and writable, so a test can change the returned data between calls.
            /// </summary>
            public string Data;

            public MockUpdateCheckDataProvider(string data)
            {
                Data = data;
            }

            public void GetUpdateCheckData(string url, string query, Action<string> complete, Action<string> error)
            {
                complete?.Invoke(Data);
            }
        }

        public class MockUpdateDownloadFileProvider : IUpdateDownloadFileProvider
        {
            private readonly string _filePath;

            public MockUpdateDownloadFileProvider(string filePath)
            {
                _filePath = filePath;
            }

            public void GetDownloadedFile(string url, Action<string> complete, Action<string> error)
            {
                complete?.Invoke(_filePath);
            }
        }

        public class DummyUpdateApplier : IUpdateApplier
        {
            public void ApplyUpdate(string filePath, Action complete, Action<string> error)
            {
                // complete must be non-null here, because unlike the other mocks this one does not
                // use ?.Invoke.
                complete();
            }
        }
    }
}
