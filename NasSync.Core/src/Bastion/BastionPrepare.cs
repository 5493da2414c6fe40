/*
 * Names five BastionPrepare outcomes, Open through Unfinished; Open is the default.
 */
namespace NasSync.Core.Bastion;

public enum BastionPrepare { Open, Pull, Choose, Missing, Unfinished }
