; Fat32Startcode – der Startcode im Bootsektor der FAT32-Partition, die
; Engine.Fat32Formatieren schreibt (Platten.Setup: Windows-Setup-Stick).
; Er steht ab Byte 90 des Bootsektors (hinter dem BPB, auf den der Sprung
; EB 58 90 an Byte 0 zeigt), höchstens 420 Bytes bis zur Signatur an 510.
; Er sucht im Wurzelverzeichnis die Datei BOOTMGR, lädt sie Cluster für Cluster
; nach 2000:0000 und springt mit DL = Laufwerk hinein; der BPB bleibt bei
; 0000:7C00 stehen, wo bootmgr ihn liest. Gelesen wird über die
; INT-13h-Erweiterungen (LBA), wie es der Partitionstyp 0x0C verlangt.
; Übersetzen: nasm -f bin -o Fat32Startcode.bin Fat32Startcode.asm
; Die Bytes stehen in Engine.Startcode.cs (Fat32Startcode).

bits 16
org 0x7C5A

BPS     equ 0x7C0B      ; Bytes je Sektor (Wort)
SPC     equ 0x7C0D      ; Sektoren je Cluster (Byte)
RES     equ 0x7C0E      ; reservierte Sektoren (Wort)
FATS    equ 0x7C10      ; Zahl der FATs (Byte)
VERST   equ 0x7C1C      ; verborgene Sektoren = Start der Partition (Doppelwort)
FATSZ   equ 0x7C24      ; Sektoren je FAT (Doppelwort)
WURZEL  equ 0x7C2C      ; erster Cluster des Wurzelverzeichnisses (Doppelwort)
LW      equ 0x7C40      ; Laufwerksnummer (Byte)
FATLBA  equ 0x7BF0      ; berechnet: erster FAT-Sektor (Doppelwort)
DATLBA  equ 0x7BF4      ; berechnet: Sektor von Cluster 2 (Doppelwort)
PUFFER  equ 0x7E00      ; ein Verzeichnissektor
FATPUF  equ 0x9000      ; ein FAT-Sektor
LADESEG equ 0x2000      ; hierhin kommt bootmgr

start:
        cli
        xor     ax, ax
        mov     ds, ax
        mov     es, ax
        mov     ss, ax
        mov     sp, 0x7BF0
        sti
        cld
        mov     [LW], dl
        movzx   eax, word [RES]         ; FAT beginnt hinter den reservierten Sektoren
        add     eax, [VERST]
        mov     [FATLBA], eax
        mov     ebx, eax
        movzx   eax, byte [FATS]        ; Daten hinter allen FATs
        mul     dword [FATSZ]
        add     eax, ebx
        mov     [DATLBA], eax

        mov     eax, [WURZEL]           ; das Wurzelverzeichnis durchsuchen
.cluster:
        push    eax
        call    clusterlba              ; EAX = erster Sektor, CX = Sektoren je Cluster
.sektor:
        push    eax
        push    cx
        mov     bx, PUFFER
        mov     cx, 1
        call    lesen
        mov     di, bx
        mov     dx, [BPS]
        shr     dx, 5                   ; Einträge je Sektor
.eintrag:
        cmp     byte [di], 0            ; Ende des Verzeichnisses
        je      nichtda
        test    byte [di + 11], 0x18    ; keine Bezeichnung, kein Ordner
        jnz     .weiter
        mov     si, name
        mov     cx, 11
        push    di
        repe    cmpsb
        pop     di
        je      gefunden
.weiter:
        add     di, 32
        dec     dx
        jnz     .eintrag
        pop     cx
        pop     eax
        inc     eax
        loop    .sektor
        pop     eax
        call    naechster
        jb      .cluster
nichtda:
        mov     si, t_fehlt
        jmp     fehler

gefunden:                               ; Startcluster aus dem Eintrag
        mov     ax, [di + 20]
        shl     eax, 16
        mov     ax, [di + 26]
        mov     bx, LADESEG
        mov     es, bx
.laden:
        push    eax
        call    clusterlba
        xor     bx, bx
        call    lesen                   ; den ganzen Cluster nach ES:0000
        mov     ax, [BPS]
        shr     ax, 4
        mul     cx                      ; Absätze je Cluster
        mov     bx, es
        add     bx, ax
        mov     es, bx
        pop     eax
        call    naechster
        jb      .laden
        mov     dl, [LW]
        jmp     LADESEG:0x0000

; EAX = Cluster -> EAX = Sektor auf der Platte, CX = Sektoren je Cluster
clusterlba:
        sub     eax, 2
        movzx   ecx, byte [SPC]
        mul     ecx
        add     eax, [DATLBA]
        ret

; EAX = Cluster -> EAX = nächster Cluster aus der FAT; CF gesetzt, solange die Kette weitergeht
naechster:
        push    es
        push    ds
        pop     es
        shl     eax, 2                  ; Byteversatz in der FAT
        movzx   ecx, word [BPS]
        xor     edx, edx
        div     ecx
        add     eax, [FATLBA]
        mov     bx, FATPUF
        mov     cx, 1
        call    lesen
        mov     bx, dx
        mov     eax, [FATPUF + bx]
        and     eax, 0x0FFFFFFF
        pop     es
        cmp     eax, 0x0FFFFFF8
        ret

; EAX = Sektor, CX = Anzahl, ES:BX = Ziel
lesen:
        pushad
        mov     [dap_lba], eax
        mov     [dap_anz], cx
        mov     [dap_ziel], bx
        mov     [dap_ziel + 2], es
        mov     si, dap
        mov     dl, [LW]
        mov     ah, 0x42
        int     0x13
        popad
        mov     si, t_lesen
        jc      fehler
        ret

fehler:                                 ; Meldung ausgeben und anhalten
        lodsb
        test    al, al
        jz      .halt
        mov     ah, 0x0E
        mov     bx, 0x0007
        int     0x10
        jmp     fehler
.halt:
        cli
        hlt
        jmp     .halt

dap:    db      0x10, 0
dap_anz: dw     0
dap_ziel: dw    0, 0
dap_lba: dd     0, 0

name:   db      "BOOTMGR    "
t_fehlt: db     "BOOTMGR fehlt.", 13, 10, 0
t_lesen: db     "Lesefehler.", 13, 10, 0

%if ($ - $$) > 420
%error "Startcode zu lang"
%endif
