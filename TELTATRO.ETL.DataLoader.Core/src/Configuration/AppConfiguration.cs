/*
 * Declares configuration contracts: a settable set of storage file-share, note-stream, inventory
 * and catalog settings with their access keys, a read-only file-share subset for a UI, and the two
 * message transport choices.
 */
using TELTATRO.ETL.Core.Configuration;

namespace TELTATRO.ETL.DataLoader.Core.Configuration
{
    public interface IAppConfiguration
    {
        string AzureStorageFileSharesConnectionString {get; set;}
        string AzureStorageFileSharesFolderName {get; set;}
        string NoteStreamAddNoteUrl {get; set;}
        string NoteStreamAPIAccessKey {get; set;}
        string InventoryAPIUrl {get; set;}
        string InventoryAPIAccessKey {get; set;}
        string CatalogAPIUrl {get; set;}
        string CatalogAPIAccessKey {get; set;}
    }

    public interface IETLDataLoaderUIConfiguration
    {
        string AzureStorageFileSharesConnectionString {get;}
        string AzureStorageFileSharesFolderName {get;}
    }

    public enum MessageTransport
    {
        AzureServiceBus,
        RabbitMQ
    }
}
