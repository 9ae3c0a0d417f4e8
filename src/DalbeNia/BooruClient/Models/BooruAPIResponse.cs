/*
 * Holds the outcome of one API call: a response type, the image items, and any exception that was
 * captured.
 */
using BooruNav.Enums;
using DalbeNia.Booru.Models;
using System;

namespace DalbeNia.BooruClient.Models
{
    public struct BooruAPIResponse
    {
        public ResponseType ResponseType { get; set; }
        public ImageDataItem[] Items { get; set; }
        public Exception Exception { get; set; }
        /// <summary>
        /// Gives an empty string when no exception is set, otherwise that exception's message.
        /// </summary>
        public string StatusMessage => Exception==null ? string.Empty : Exception.Message;//This is just for debugging
	}
}
