/*
 * Two EventArgs subclasses carry plain data to handlers: a driver card number with a driver name,
 * and a progress percentage with a message, with the strings defaulting to empty.
 */
using System;

namespace GestionHeuresConduite.Services
{
    public class CarteDetecteeEventArgs : EventArgs
    {
        public string NumeroCarteConducteur { get; set; } = string.Empty;
        public string NomConducteur { get; set; } = string.Empty;
    }

    public class ProgressionLectureEventArgs : EventArgs
    {
        public int Pourcentage { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
