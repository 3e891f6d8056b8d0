/*
 * Tracks whether an indexing run is active through a volatile flag. Each async method raises the
 * flag, waits 100 ms while honoring the token, and lowers it again in a finally block, so
 * IsIndexing reads false once a call ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using SmartBrowse.Models;

namespace SmartBrowse.Services.Indexing
{
    public sealed class IndexingService : IIndexingService
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Volatile, so a read of IsIndexing on another thread sees the latest write without a
        /// lock.
        /// </summary>
        private volatile bool _isIndexing = false;

        public IndexingService(ILogger logger)
        {
            _logger = logger;
        }

        public bool IsIndexing => _isIndexing;

        public async Task IndexSourceAsync(LibrarySource source, IProgress<int>? progress = null, CancellationToken ct = default)
        {
            _isIndexing = true;
            try
            {
                _logger.Information("Indexing source {Name} at {Path}", source.Name, source.RootPath);
                await Task.Delay(100, ct);
            }
            finally
            {
                // Running this in finally clears the flag even when Task.Delay throws because the
                // token was cancelled.
                _isIndexing = false;
            }
        }

        public async Task IndexAllSourcesAsync(IProgress<int>? progress = null, CancellationToken ct = default)
        {
            _isIndexing = true;
            try
            {
                await Task.Delay(100, ct);
            }
            finally
            {
                // Same finally rule as IndexSourceAsync: cancellation still resets the flag.
                _isIndexing = false;
            }
        }
    }
}
