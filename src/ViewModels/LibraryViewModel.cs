/*
 * Imports dropped paths into the library. Each folder is expanded into supported audio files
 * through the scanner, and each file path is kept if its extension is supported. Every file is
 * added to AudioFiles as a "Cargando" entry, and then its metadata is loaded, with at most four
 * loads running at once. IsScanning turns away a second call while one is running. The token from
 * _cts is shared by scanning and loading, and both flags are reset in the outer finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using LanriRel.Helpers;
using LanriRel.Models;
using LanriRel.Services;

namespace LanriRel.ViewModels;

public partial class LibraryViewModel : ObservableObject
{
    /// <summary>
    /// Nothing is scanned while the access gate is locked or when no paths are given.
    /// </summary>
    public async Task ProcessPathsAsync(string[] paths)
    {
        if (!_applicationAccessGate.IsUnlocked)
        {
            _logger.LogWarning("Blocked a library import because the startup/license access gate is locked.");
            return;
        }

        if (paths == null || paths.Length == 0) return;
        
        // Guardar el último directorio usado
        var firstPath = paths[0];
        // A path that is a folder is stored as is; for a file, its parent directory is stored
        // instead.
        CurrentLibraryPath = Directory.Exists(firstPath) ? firstPath : Path.GetDirectoryName(firstPath) ?? string.Empty;
        
        if (IsScanning)
        {
            AppDialog.Show(LocalizationHelper.GetString("Msg_ScanInProgress", "Ya hay un escaneo en curso."), LocalizationHelper.GetString("Msg_TitleWarning", "Advertencia"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // IsScanning is set before any await, so a second call arriving during the scan sees it
        // and shows the warning.
        IsScanning = true;
        ProgressValue = 0;
        ProgressText = "Buscando carpetas de audio...";
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        try
        {
            var allFiles = new List<string>();
            // Each progress string from the scanner replaces ProgressText.
            var progressUpdate = new Progress<string>(p => ProgressText = p);
            
            foreach (var path in paths)
            {
                token.ThrowIfCancellationRequested();
                
                if (Directory.Exists(path))
                {
                    // Whether subfolders are included comes from the saved configuration at the
                    // moment each folder is scanned.
                    var scannedFiles = await _fileScanner.ScanDirectoryAsync(path, _settingsService.Config.RecursivelyScanFolders, progressUpdate, token);
                    allFiles.AddRange(scannedFiles);
                }
                else if (File.Exists(path) && _fileScanner.IsSupportedExtension(path))
                {
                    allFiles.Add(path);
                }
            }
            
            // An empty result ends the run here, and the outer finally still disposes the token
            // source.
            if (allFiles.Count == 0)
            {
                ProgressText = "No se encontraron archivos de audio compatibles.";
                IsScanning = false;
                return;
            }
            
            TotalFilesCount = allFiles.Count;
            ProcessedFilesCount = 0;
            // The backing counter is reset along with the property, because the parallel loads
            // increment the backing field rather than the property.
            _processedFilesCountBacking = 0;
            ProgressText = $"Se encontraron {TotalFilesCount} archivos. Cargando metadatos...";
            
            var audioFilesToProcess = new List<AudioFile>();
            foreach (var p in allFiles)
            {
                var fi = new FileInfo(p);
                var audioFile = new AudioFile { FilePath = p, FileName = fi.Name, Extension = fi.Extension.ToLowerInvariant(), SizeBytes = fi.Length, Status = "Cargando" };
                audioFilesToProcess.Add(audioFile);
                // Every entry appears in the shared collection before any metadata is read, so the
                // list fills at once and then updates in place.
                AudioFiles.Add(audioFile);
            }

            var semaphore = new SemaphoreSlim(4); // procesar de 4 en 4 en paralelo
            var tasks = new List<Task>();

            try
            {
                foreach (var audioFile in audioFilesToProcess)
                {
                    token.ThrowIfCancellationRequested();
                    
                    // The slot is taken before the task starts, so this loop pauses whenever four
                    // loads are outstanding. The release in the task's finally frees the slot
                    // whether the load succeeds, fails or is cancelled.
                    await semaphore.WaitAsync(token);
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            token.ThrowIfCancellationRequested();
                            await audioFile.LoadMetadataAsync();
                            // A track that a saved DJ import knows gets its BPM, key and cues.
                            if (DjImportStore.Default.Find(audioFile.FilePath) is { } imported) DjImportStore.Apply(audioFile, imported);
                            
                            // Up to four tasks increment at once, and Interlocked gives each task
                            // its own count. For example, the 3rd of 12 files sets progress to 3 /
                            // 12 * 100 = 25.
                            var newCount = Interlocked.Increment(ref _processedFilesCountBacking);
                            ProcessedFilesCount = newCount;
                            ProgressValue = TotalFilesCount > 0 ? ((double)newCount / TotalFilesCount * 100) : 100;
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is rethrown so that it reaches Task.WhenAll instead of
                            // being counted as a read error.
                            throw;
                        }
                        catch
                        {
                            // Any other failure marks only this file and still counts it, so
                            // progress can reach the total.
                            audioFile.Status = "Error";
                            audioFile.StatusMessage = "Error al leer";
                            
                            var newCount = Interlocked.Increment(ref _processedFilesCountBacking);
                            ProcessedFilesCount = newCount;
                            ProgressValue = TotalFilesCount > 0 ? ((double)newCount / TotalFilesCount * 100) : 100;
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    }, token));
                }

                await Task.WhenAll(tasks);
            }
            catch (OperationCanceledException)
            {
                // The started tasks are awaited before rethrowing, so none is still running when
                // the cancel handler updates statuses; their own exceptions are discarded.
                try { await Task.WhenAll(tasks); } catch { }
                throw;
            }

            // A cancel that arrives after the last load has finished is still reported as a
            // cancellation, not as a completed run.
            if (token.IsCancellationRequested)
            {
                throw new OperationCanceledException(token);
            }
            
            // Parallel reads can write their counts out of order, so the final count is written
            // once more after all of them.
            ProcessedFilesCount = _processedFilesCountBacking;
            ProgressValue = 100;
            ProgressText = $"¡Finalizado! Se cargaron {TotalFilesCount} archivos con éxito.";
            _logger.LogInfo($"Successfully loaded metadata for {TotalFilesCount} files.");
        }
        catch (OperationCanceledException)
        {
            ProgressText = "Escaneo cancelado por el usuario.";
            _logger.LogInfo("Metadata scanning was cancelled.");
            
            // Marcar como cancelados los que estaban procesándose
            foreach (var af in AudioFiles)
            {
                // This checks every entry in AudioFiles, not only this batch, and changes only
                // those still showing "Cargando".
                if (af.Status == "Cargando")
                {
                    af.Status = "Advertencia";
                    af.StatusMessage = "Cancelado";
                }
            }
        }
        catch (Exception ex)
        {
            // Any other failure shows only its message, and the entries keep whatever status they
            // had reached.
            ProgressText = $"Error: {ex.Message}";
            _logger.LogError("Error in ProcessPathsAsync", ex);
        }
        finally
        {
            IsScanning = false;
            // The token source is disposed and cleared whatever the outcome.
            _cts?.Dispose();
            _cts = null;
        }
    }
}
