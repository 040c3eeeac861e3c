#!/usr/bin/env python3
# Stands in for the document that the Windows "LanneTec Printer Driver" (an XPS driver) renders for a print job:
# writes sample.xps, the smallest valid XPS package (one fixed document, one Letter page with a black bar), that
# drop-print-job.sh drops into the print output folder the way the LanneTec port monitor does.
# Usage: python3 make-sample-xps.py [output.xps]
import sys
import zipfile

XPS_NS = "http://schemas.microsoft.com/xps/2005/06"

PARTS = [
    ("[Content_Types].xml",
     '<?xml version="1.0" encoding="utf-8"?>'
     '<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">'
     '<Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/>'
     '<Default Extension="fdseq" ContentType="application/vnd.ms-package.xps-fixeddocumentsequence+xml"/>'
     '<Default Extension="fdoc" ContentType="application/vnd.ms-package.xps-fixeddocument+xml"/>'
     '<Default Extension="fpage" ContentType="application/vnd.ms-package.xps-fixedpage+xml"/>'
     '</Types>'),
    ("_rels/.rels",
     '<?xml version="1.0" encoding="utf-8"?>'
     '<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">'
     '<Relationship Id="R0" Type="http://schemas.microsoft.com/xps/2005/06/fixedrepresentation" Target="/FixedDocSeq.fdseq"/>'
     '</Relationships>'),
    ("FixedDocSeq.fdseq",
     f'<FixedDocumentSequence xmlns="{XPS_NS}"><DocumentReference Source="/Documents/1/FixedDoc.fdoc"/></FixedDocumentSequence>'),
    ("Documents/1/FixedDoc.fdoc",
     f'<FixedDocument xmlns="{XPS_NS}"><PageContent Source="/Documents/1/Pages/1.fpage"/></FixedDocument>'),
    ("Documents/1/Pages/1.fpage",
     f'<FixedPage Width="816" Height="1056" xmlns="{XPS_NS}" xml:lang="en-US">'
     '<Path Data="M 96,96 L 720,96 L 720,160 L 96,160 Z" Fill="#FF000000"/>'
     '</FixedPage>'),
]


def main():
    target = sys.argv[1] if len(sys.argv) > 1 else "sample.xps"
    with zipfile.ZipFile(target, "w", zipfile.ZIP_DEFLATED) as package:
        for name, text in PARTS:
            info = zipfile.ZipInfo(name, date_time=(2020, 1, 1, 0, 0, 0))
            info.compress_type = zipfile.ZIP_DEFLATED
            package.writestr(info, text)


if __name__ == "__main__":
    main()
